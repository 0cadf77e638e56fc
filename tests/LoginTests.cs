/*
 * Exercises OidcHandler's sign-in end to end against the sign-in service that StandIns starts and
 * stops. The tests cover a first login through the browser, later logins from the refresh token
 * kept in the credential store, and the fall-back when that token is refused. They also cover
 * failure with the service stopped and background refresh of short-lived tokens. The credential
 * store is also checked on its own.
 */
using ChipCardApplication.Functionality.Authentication;
using Xunit;

namespace ChipCardApplication.Tests
{
	public class LoginTests
	{
		private const string Store = "RemSigRefreshToken";

		/// <summary>
		/// Gives null instead of throwing when no refresh token is stored, since GetCredential
		/// throws for a missing entry.
		/// </summary>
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
			// Removing ~/.credentials empties the credential store, so the first login below has
			// to go through the browser.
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
			// The second login signs in from the stored token and stores a different one in its
			// place.
			Assert.NotEqual(token, StoredToken());

			// A stored token that the sign-in service refuses falls back to the browser.
			CredentialManager.StoreCredential(Store, "johndoe", "refused-token");
			Assert.EndsWith("johndoe\n", StandIns.Program("login"));
			Assert.NotEqual("refused-token", StoredToken());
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

			// Login runs while the service is stopped, but the handler's properties are read only
			// after Without has started it again.
			StandIns.Without("oidc", () => Assert.False(handler.Login().Result));

			Assert.NotEmpty(handler.ErrorMessage);
			Assert.Equal(string.Empty, handler.Email);
		}

		[Fact]
		public void LoginRefreshesTheStoredTokenInTheBackground()
		{
			// Three hours ahead of UTC, where an expiry taken in UTC is hours past.
			Environment.SetEnvironmentVariable("TZ", "Etc/GMT-3");
			TimeZoneInfo.ClearCachedData();
			try
			{
				var handler = LoginWithTokensOfTwoSeconds("");
				var token = StoredToken();
				Thread.Sleep(2000);
				Assert.NotEqual(token, StoredToken());
				// The refreshed token lives two seconds, so its expiry, compared in local time,
				// must lie between now and two seconds from now.
				Assert.InRange(handler.LoginResult.AccessTokenExpiration, DateTime.Now, DateTime.Now.AddSeconds(2));

				// A refresh answered without a new refresh token keeps the old one.
				handler = LoginWithTokensOfTwoSeconds("1");
				// With OIDC_KEEP_REFRESH_TOKEN set to "1", the service answers refreshes without a
				// new refresh token.
				token = handler.LoginResult.RefreshToken;
				Thread.Sleep(2000);
				Assert.Equal(token, handler.LoginResult.RefreshToken);
			}
			finally
			{
				Environment.SetEnvironmentVariable("TZ", null);
				TimeZoneInfo.ClearCachedData();
				// Restarting without the extra environment gives later tests the service's usual
				// token lifetime again.
				StandIns.Stop("oidc");
				StandIns.Start("oidc");
			}
		}

		/// <summary>
		/// Restarts the sign-in service with two-second tokens and the given refresh behaviour,
		/// then signs in. The handler goes on refreshing in the background, which callers observe
		/// by sleeping.
		/// </summary>
		private static OidcHandler LoginWithTokensOfTwoSeconds(string keepRefreshToken)
		{
			StandIns.Stop("oidc");
			StandIns.Start("oidc", new Dictionary<string, string> { ["OIDC_TOKEN_LIFETIME"] = "2", ["OIDC_KEEP_REFRESH_TOKEN"] = keepRefreshToken });
			var handler = new OidcHandler();
			Assert.True(handler.Login().Result);
			return handler;
		}
	}
}
