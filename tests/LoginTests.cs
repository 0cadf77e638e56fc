using ChipCardApplication.Functionality.Authentication;
using Xunit;

namespace ChipCardApplication.Tests
{
	public class LoginTests
	{
		private const string Store = "RemSigRefreshToken";

		private static string StoredToken()
		{
			try
			{
				return CredentialManager.GetCredential(Store).Password;
			}
			catch (Exception)
			{
				return null;
			}
		}

		[Fact]
		public void LoginSignsInThroughTheBrowserThenFromTheStoredToken()
		{
			var store = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".credentials");
			if (Directory.Exists(store))
			{
				Directory.Delete(store, true);
			}
			Assert.Null(StoredToken());

			var output = StandIns.Program("login");
			Assert.Contains("Browser opened http://localhost:49841/?code=", output);
			Assert.EndsWith("johndoe\n", output);
			var token = StoredToken();
			Assert.NotNull(token);

			output = StandIns.Program("login");
			Assert.Equal("johndoe\n", output);
			Assert.NotEqual(token, StoredToken());
		}

		[Fact]
		public void CredentialStoreKeepsTheEntryAndRefusesAMissingOne()
		{
			CredentialManager.StoreCredential("ChipCardTest", "someone", "secret-Ä");

			Assert.Equal(("someone", "secret-Ä"), CredentialManager.GetCredential("ChipCardTest"));
			Assert.Equal("Credential not found.", Assert.Throws<Exception>(() => CredentialManager.GetCredential("ChipCardTest-missing")).Message);
		}

		[Fact]
		public void LoginReportsTheErrorWithTheSignInServiceStopped()
		{
			var handler = new OidcHandler();

			StandIns.Without("oidc", () => Assert.False(handler.Login().Result));

			Assert.NotEmpty(handler.ErrorMessage);
			Assert.Equal(string.Empty, handler.Email);
		}

		[Fact]
		public void LoginRefreshesTheStoredTokenInTheBackground()
		{
			CredentialManager.StoreCredential(Store, "johndoe", "stored-token");
			StandIns.Stop("oidc");
			StandIns.Start("oidc", new Dictionary<string, string> { ["OIDC_TOKEN_LIFETIME"] = "2" });
			try
			{
				var handler = new OidcHandler();
				Assert.True(handler.Login().Result);
				var token = StoredToken();
				Assert.NotEqual("stored-token", token);

				Thread.Sleep(3000);
				Assert.NotEqual(token, StoredToken());
			}
			finally
			{
				StandIns.Stop("oidc");
				StandIns.Start("oidc");
			}
		}
	}
}
