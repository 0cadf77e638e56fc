/*
 * Holds the four token fields of an OidcClient LoginResult in settable properties and converts in
 * both directions, so a login can be stored and rebuilt; any other LoginResult property is lost in
 * the round trip.
 */
using IdentityModel.OidcClient;

namespace ChipCardApplication.Functionality.Authentication
{
    public class LoginResultDTO
    {
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public DateTime AccessTokenExpiration { get; set; }

        public DateTime AuthenticationTime { get; set; }

        public LoginResultDTO()
        {

        }

        public LoginResultDTO(LoginResult loginResult)
        {
            this.AccessToken = loginResult.AccessToken;
            this.RefreshToken = loginResult.RefreshToken;
            this.AccessTokenExpiration = loginResult.AccessTokenExpiration;
            this.AuthenticationTime = loginResult.AuthenticationTime;
        }

        /// <summary>
        /// The rebuilt LoginResult carries only these four values, so code reading any further
        /// property from it gets that property's default.
        /// </summary>
        public LoginResult ConvertToLoginResult()
        {
            return new LoginResult()
            {
                AccessToken = this.AccessToken,
                RefreshToken = this.RefreshToken,
                AuthenticationTime = this.AuthenticationTime,
                AccessTokenExpiration = this.AccessTokenExpiration
            };
        }
    }
}
