using System.Threading;
using System.Threading.Tasks;
using Mellera.Api4.Wrapper.Entities;

namespace Mellera.Api4.Wrapper.Services
{
    /// <summary>
    /// Handles sign-in through the authorization-code flow and token refresh.
    /// </summary>
    public interface IIdentityService
    {
		/// <summary>
		/// The result must be opened by the user. The code that comes back is passed, with the same
		/// redirectUri, to ExchangeAuthorizationCodeForTokenAsync.
		/// </summary>
		string CreateAuthorizeUrl(string redirectUri, string username);
		Task<ITokenContainer> ExchangeAuthorizationCodeForTokenAsync(string authorizationCode, string redirectUri, CancellationToken cancellationToken = default);
		Task<IdentityToken> GetIdentityTokenAsync(string accessToken, CancellationToken cancellationToken = default);
		Task RefreshAccessToken(CancellationToken cancellationToken = default);
		/// <summary>
		/// Signs in with user name and password and stores the token.
		/// </summary>
		Task AuthenticateAsync(string username, string password, CancellationToken cancellationToken = default);
		/// <summary>
		/// Exchanges the code from the authorize page and stores the token.
		/// </summary>
		Task AuthenticateAuthorizationCodeAsync(string authorizationCode, string redirectUri, CancellationToken cancellationToken = default);
		/// <summary>
		/// The user info of the stored token, or null when no token is stored.
		/// </summary>
		Task<IdentityToken> GetIdentityTokenAsync(CancellationToken cancellationToken = default);
		/// <summary>
		/// The stored access token, or null.
		/// </summary>
		Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default);
	}
}
