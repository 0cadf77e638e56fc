// Stand-in for the NuGet package IdentityModel.OidcClient as the program calls it (no served version
// has Flow, TokenClientAuthenticationStyle and a settable LoginResult): only the called members. The
// authorization code flow with PKCE and the token, userinfo and refresh requests are made for real
// over HTTP by the served IdentityModel package.
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using IdentityModel.Client;
using IdentityModel.OidcClient.Browser;
using IdentityModel.OidcClient.Results;

namespace IdentityModel.Client
{
	public enum AuthenticationStyle
	{
		BasicAuthentication,
		PostValues,
	}
}

namespace IdentityModel.OidcClient.Browser
{
	/// <summary>
	/// The query of the redirect that the browser brought back.
	/// </summary>
	public class BrowserResult
	{
		public BrowserResult(string response)
		{
			// Parses what follows the first '?', or the whole string when there is none. The
			// library's BrowserResult instead holds the raw response as a string.
			Response = new AuthorizeResponse(response.Substring(response.IndexOf('?') + 1));
		}

		public AuthorizeResponse Response { get; }
	}
}

namespace IdentityModel.OidcClient.Results
{
	public class Result
	{
		public string Error { get; set; }

		/// <summary>
		/// Any non-null Error counts as an error here, even an empty one. The library's Result
		/// treats only a non-blank Error as one.
		/// </summary>
		public bool IsError => Error != null;
	}

	public class UserInfoResult : Result
	{
		public IEnumerable<Claim> Claims { get; set; } = Enumerable.Empty<Claim>();
	}

	public class RefreshTokenResult : Result
	{
		public string AccessToken { get; set; }

		public string RefreshToken { get; set; }

		public int ExpiresIn { get; set; }
	}
}

namespace IdentityModel.OidcClient
{
	public class OidcClientOptions
	{
		public enum AuthenticationFlow
		{
			AuthorizationCode,
		}

		public string Authority { get; set; }

		public string ClientId { get; set; }

		public string ClientSecret { get; set; }

		public string RedirectUri { get; set; }

		public string Scope { get; set; }

		public AuthenticationFlow Flow { get; set; }

		public AuthenticationStyle TokenClientAuthenticationStyle { get; set; }
	}

	public class AuthorizeState
	{
		public string StartUrl { get; set; }

		public string State { get; set; }

		public string CodeVerifier { get; set; }
	}

	public class LoginResult : Result
	{
		public string AccessToken { get; set; }

		public string RefreshToken { get; set; }

		public DateTime AccessTokenExpiration { get; set; }

		public DateTime AuthenticationTime { get; set; }
	}

	public class OidcClient
	{
		private readonly HttpClient _http = new HttpClient();

		public OidcClient(OidcClientOptions options)
		{
			Options = options;
		}

		public OidcClientOptions Options { get; }

		public async Task<AuthorizeState> PrepareLoginAsync()
		{
			var disco = await DiscoverAsync();
			var state = new AuthorizeState { State = CryptoRandom.CreateUniqueId(16), CodeVerifier = CryptoRandom.CreateUniqueId(32) };
			string challenge;
			using (var sha256 = SHA256.Create())
			{
				challenge = Base64Url.Encode(sha256.ComputeHash(Encoding.ASCII.GetBytes(state.CodeVerifier)));
			}

			state.StartUrl = new RequestUrl(disco.AuthorizeEndpoint).CreateAuthorizeUrl(Options.ClientId, OidcConstants.ResponseTypes.Code,
				Options.Scope, Options.RedirectUri, state.State, codeChallenge: challenge, codeChallengeMethod: OidcConstants.CodeChallengeMethods.Sha256);
			return state;
		}

		/// <summary>
		/// Takes the redirect's URL (or its query), checks the state and trades the code for tokens.
		/// </summary>
		public async Task<LoginResult> ProcessResponseAsync(string data, AuthorizeState state)
		{
			var response = new BrowserResult(data).Response;
			if (response.IsError || response.State != state.State)
			{
				return new LoginResult { Error = response.Error ?? "invalid_state" };
			}

			var disco = await DiscoverAsync();
			var token = await _http.RequestAuthorizationCodeTokenAsync(new AuthorizationCodeTokenRequest
			{
				Address = disco.TokenEndpoint,
				ClientId = Options.ClientId,
				ClientSecret = Options.ClientSecret,
				ClientCredentialStyle = CredentialStyle,
				Code = response.Code,
				RedirectUri = Options.RedirectUri,
				CodeVerifier = state.CodeVerifier,
			});
			if (token.IsError)
			{
				return new LoginResult { Error = token.Error };
			}

			// No identity token is checked and no user claims are loaded here. The library's login
			// also validates the identity token and fills in the user.
			return new LoginResult
			{
				AccessToken = token.AccessToken,
				RefreshToken = token.RefreshToken,
				AccessTokenExpiration = DateTime.Now.AddSeconds(token.ExpiresIn),
				AuthenticationTime = DateTime.Now,
			};
		}

		public async Task<UserInfoResult> GetUserInfoAsync(string accessToken)
		{
			var disco = await DiscoverAsync();
			var userInfo = await _http.GetUserInfoAsync(new UserInfoRequest { Address = disco.UserInfoEndpoint, Token = accessToken });
			return userInfo.IsError ? new UserInfoResult { Error = userInfo.Error } : new UserInfoResult { Claims = userInfo.Claims };
		}

		public async Task<RefreshTokenResult> RefreshTokenAsync(string refreshToken)
		{
			var disco = await DiscoverAsync();
			var token = await _http.RequestRefreshTokenAsync(new RefreshTokenRequest
			{
				Address = disco.TokenEndpoint,
				ClientId = Options.ClientId,
				ClientSecret = Options.ClientSecret,
				ClientCredentialStyle = CredentialStyle,
				RefreshToken = refreshToken,
			});
			return token.IsError
				? new RefreshTokenResult { Error = token.Error }
				: new RefreshTokenResult { AccessToken = token.AccessToken, RefreshToken = token.RefreshToken, ExpiresIn = token.ExpiresIn };
		}

		private ClientCredentialStyle CredentialStyle => Options.TokenClientAuthenticationStyle == AuthenticationStyle.BasicAuthentication
			? ClientCredentialStyle.AuthorizationHeader
			: ClientCredentialStyle.PostBody;

		/// <summary>
		/// The discovery document is fetched again on every call, whereas the library loads it once
		/// and keeps it.
		/// </summary>
		private async Task<DiscoveryDocumentResponse> DiscoverAsync()
		{
			var disco = await _http.GetDiscoveryDocumentAsync(Options.Authority);
			if (disco.IsError)
			{
				throw new InvalidOperationException(disco.Error);
			}

			return disco;
		}
	}
}
