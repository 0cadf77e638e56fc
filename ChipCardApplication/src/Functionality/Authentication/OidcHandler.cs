/*
 * Signs a user in with the OpenID Connect authorization code flow and keeps the access token
 * renewed. Login first tries a refresh token from the credential store, and otherwise opens the
 * browser and catches the redirect on a local HttpListener. It then reads the user's email from
 * the userinfo endpoint and saves the refresh token under that name. LoginResult is the state that
 * every step reads and updates.
 */
using IdentityModel.OidcClient;
using System.Net;
using System.Security.Claims;
using System.Diagnostics;
using IdentityModel.OidcClient.Browser;
using NLog;
using IdentityModel.OidcClient.Results;
using System.Security.Principal;
using ChipCardApplication.UI;

namespace ChipCardApplication.Functionality.Authentication
{
	internal class OidcHandler
	{
		/// <summary>
		/// Reset to empty at the start of each Login; holds the server error or exception message
		/// when Login returns false.
		/// </summary>
		public string ErrorMessage;

		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
		private readonly OidcClient _oidcClient;
		private UserInfoResult _userinfoResult;
		/// <summary>
		/// Target name under which the refresh token is saved and looked up in the credential
		/// store.
		/// </summary>
		private const string _REFRESHTOKENSTORE = "RemSigRefreshToken";

		public OidcHandler()
		{
			var clientOptions = new OidcClientOptions
			{
				Authority = AppSettings.OidcAuthority,
				ClientId = "YOUR_CLIENT_ID",
				RedirectUri = "http://localhost:49841/",
				Scope = "openid profile email",
				Flow = OidcClientOptions.AuthenticationFlow.AuthorizationCode,
				TokenClientAuthenticationStyle = IdentityModel.Client.AuthenticationStyle.BasicAuthentication,
				ClientSecret = "YOUR_CLIENT_SECRET"
			};

			_oidcClient = new OidcClient(clientOptions);

			Email = string.Empty;
			ErrorMessage = string.Empty;
		}

		/// <summary>
		/// Lets the caller supply the full client configuration instead of the built-in one.
		/// </summary>
		public OidcHandler(OidcClientOptions options)
		{
			_oidcClient = new OidcClient(options);

			Email = string.Empty;
			ErrorMessage = string.Empty;
		}

		public string Email { get; private set; }

		public LoginResult LoginResult { get; set; }

		public async Task<bool> Login()
		{
			ErrorMessage = string.Empty;

			// class to handle HTTP requests
			var http = new HttpListener();
			try
			{
				_logger.Debug("Checking for stored credentials.");
				// A stored refresh token that the server still accepts skips the browser; the listener
				// is then never started. A refused one falls back to the browser.
				string refreshTokenCredential = TryGetCredentialFromStore();
				if (string.IsNullOrEmpty(refreshTokenCredential) || !await RefreshWithToken(refreshTokenCredential))
				{
					_logger.Debug("Stored credentials not found, starting authentification process.");
					// The listener prefix must equal the redirect URI so the browser's redirect
					// after sign-in reaches this process.
					http.Prefixes.Add(_oidcClient.Options.RedirectUri);
					http.Start();

					var state = await _oidcClient.PrepareLoginAsync();
					OpenBrowser(state.StartUrl);

					// Waits for exactly one request, the redirect that carries the authorization
					// response in its URL.
					var context = await http.GetContextAsync();

					GenerateHttpResponse(context.Response);

					// The same state from PrepareLoginAsync must be passed so the response can be
					// matched to this login attempt.
					LoginResult = await _oidcClient.ProcessResponseAsync(context.Request.RawUrl, state);
				}
				else
				{
					_logger.Debug($"Succesfully retrieved stored credentials.");
				}

				if (LoginResult.IsError)
				{
					_logger.Error($"Authentification process failed with message [{LoginResult.Error}]");
					ErrorMessage = LoginResult.Error;
					return false;
				}

				if (LoginResult != null)
				{
					_userinfoResult = await _oidcClient.GetUserInfoAsync(LoginResult.AccessToken);
					
					// Takes "email", else "sub"; throws if neither is present.
					Email = _userinfoResult.Claims.Where(x => x.Type.Equals("sub") || x.Type.Equals("email")).OrderByDescending(x => x.Type.Equals("email")).First().Value;
					StoreRefreshTokenInCredManager();
					// Not awaited, so Login returns while the renewal loop keeps running in the
					// background.
					RefreshToken();
					_logger.Debug($"Authentification process finished successfully. Currently logged in user {Email}");
				}
			}
			catch (Exception e)
			{
				_logger.Error($"Authentification process failed with message [{e}]");
				ErrorMessage = e.Message;
				return false;
			}
			finally
			{
				http.Stop();
			}

			return true;
		}

		private async Task<bool> RefreshToken()
		{
			_logger.Debug($"Arrived in RefreshToken");

			var accessExpireIn = LoginResult.AccessTokenExpiration - DateTime.Now;
			// Sleeps for 75% of the remaining lifetime, e.g. 3600 s left gives 3600 − 900 = 2700
			// s; if the token has already expired, it refreshes at once.
			var accessExpireIn75 = accessExpireIn - TimeSpan.FromSeconds(accessExpireIn.TotalSeconds / 4);
			if (accessExpireIn75.TotalSeconds > 0)
			{
				_logger.Debug($"Going to sleep for {accessExpireIn75}");
				await Task.Delay(accessExpireIn75);
			}

			_logger.Debug("Attempting to refresh token");
			RefreshTokenResult result = await _oidcClient.RefreshTokenAsync(LoginResult.RefreshToken);
			if (result.IsError)
			{
				_logger.Error($"Refresh token failed: " + result.Error);
				return false;
			}

			LoginResult.AccessToken = result.AccessToken;
			// Keeps the old refresh token when the server does not issue a new one.
			LoginResult.RefreshToken = result.RefreshToken ?? LoginResult.RefreshToken;
			LoginResult.AccessTokenExpiration = DateTime.Now.AddSeconds(result.ExpiresIn);
			StoreRefreshTokenInCredManager();
			_logger.Debug("Successfuly refreshed token");
			// Each successful refresh schedules the next one; a failed refresh ends the loop.
			RefreshToken();
			return true;
		}

		private async Task<bool> RefreshWithToken(string refreshToken)
		{
			_logger.Debug($"Arrived in RefreshWithToken");
			_logger.Debug("Attempting to refresh token");

			RefreshTokenResult result = await _oidcClient.RefreshTokenAsync(refreshToken);
			if (result.IsError)
			{
				_logger.Error($"Refresh token failed: " + result.Error);
				return false;
			}

			// On the stored-token path no browser login has run yet, so LoginResult may not exist.
			if (LoginResult == null)
			{
				LoginResult = new LoginResult();
			}

			LoginResult.AccessToken = result.AccessToken;
			LoginResult.RefreshToken = result.RefreshToken ?? refreshToken;
			LoginResult.AuthenticationTime = DateTime.Now;
			LoginResult.AccessTokenExpiration = DateTime.Now.AddSeconds(result.ExpiresIn);
			_logger.Debug("Successfuly refreshed token");

			return true;
		}

		private void StoreRefreshTokenInCredManager()
		{
			if (LoginResult == null) return;

			CredentialManager.StoreCredential(
				_REFRESHTOKENSTORE,
				Email,
				LoginResult.RefreshToken
			);
		}

		private string TryGetCredentialFromStore()
		{
			try
			{
				var result = CredentialManager.GetCredential(_REFRESHTOKENSTORE).Password;
				// Removes a trailing copy of the target name from the stored secret before using
				// it as a token.
				if (result.EndsWith(_REFRESHTOKENSTORE))
				{
					result = result.Replace(_REFRESHTOKENSTORE, "");
				}

				return result;
			}
			catch (Exception)
			{
				// Any failure to read the store counts as "no stored token", and Login falls back
				// to the browser.
				return null;
			}
		}

		private static void OpenBrowser(string url)
		{
			var browser = new Process();

			// Shell execution through xdg-open hands the URL to the desktop's default browser.
			browser.StartInfo = new ProcessStartInfo
			{
				UseShellExecute = true,
				FileName = "xdg-open", Arguments = url
			};

			browser.Start();
		}

		/// <summary>
		/// Sends the browser a short page saying it can be closed, then closes the output stream to
		/// finish the response.
		/// </summary>
		private static async void GenerateHttpResponse(HttpListenerResponse response)
		{
			string responseString = "<html><body>You can exit this window now.</body></html>";

			var buffer = System.Text.Encoding.UTF8.GetBytes(responseString);
			response.ContentLength64 = buffer.Length;
			var responseOutput = response.OutputStream;

			await responseOutput.WriteAsync(buffer, 0, buffer.Length);
			responseOutput.Close();
		}
	}
}
