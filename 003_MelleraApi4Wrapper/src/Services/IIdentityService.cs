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
	}
}
