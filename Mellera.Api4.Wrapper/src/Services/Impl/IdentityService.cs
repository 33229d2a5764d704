using System;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using IdentityModel;
using IdentityModel.Client;
using log4net;
using Mellera.Api4.Wrapper.Configuration;
using Mellera.Api4.Wrapper.Converters;
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Exceptions;
using Mellera.Api4.Wrapper.Extensions;

namespace Mellera.Api4.Wrapper.Services.Impl;

/// <summary>
/// Handles getting idntity tokens and access tokens from server.
/// </summary>
public class IdentityService : IIdentityService, IDisposable
{
    private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private readonly IClient m_Client;
    private readonly ITokenStore m_TokenStore;
    private readonly ServiceOptions m_Options;

    private Uri TokenEndpoint => new Uri(m_Client.Address, "connect/token");
    private Uri UserInfoEndpoint => new Uri(m_Client.Address, "connect/userinfo");
    private Uri RevocationEndpoint => new Uri(m_Client.Address, "connect/revocation");
    private Uri AuthorizeEndpoint => new Uri(m_Client.Address, "connect/authorize");

    // Prevent the client from requesting a refresh token 100 times at the same time. May occur when using this as a service in
    // high-availability environment.
    private readonly SemaphoreSlim RefreshSepmaphore = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Initializes a new instance of the <see cref="IdentityService"/> class.
    /// </summary>
    public IdentityService(IClient client, ITokenStore tokenStore, ServiceOptions options)
    {
        m_Client = client ?? throw new ArgumentNullException(nameof(client));
        m_TokenStore = tokenStore ?? throw new ArgumentNullException(nameof(tokenStore));
        m_Options = options ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>
    /// Create URL to authorization webpage.
    /// </summary>
    /// <param name="redirectUri">Redirection URI which will be returned with an authorization code.</param>
    /// <param name="username">Username recommendation which will be prefilled in.</param>
    /// <returns>URL to authorization webpage.</returns>
    public string CreateAuthorizeUrl(string redirectUri, string username)
    {
        return new RequestUrl(AuthorizeEndpoint.AbsoluteUri)
            .CreateAuthorizeUrl(
                m_Client.Id,
                responseType: "code",
                scope: m_Client.Scope,
                redirectUri: redirectUri,
                state: CryptoRandom.CreateUniqueId(),
                nonce: CryptoRandom.CreateUniqueId(),
                loginHint: username,
                prompt: "login",
                responseMode: "query");
    }

    /// <summary>
    /// Exchange authorisation code for an access token.
    /// </summary>
    /// <param name="authorizationCode">The authorization code received from authorize endpoint.</param>
    /// <param name="redirectUri">Redirection URI used to collect authorization code.</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Access token.</returns>
    public async Task<ITokenContainer> ExchangeAuthorizationCodeForTokenAsync(string authorizationCode, string redirectUri, CancellationToken cancellationToken = default)
    {
        using (var client = new HttpClient(new DeviceNameMessageHandler(m_Options) { InnerHandler = new HttpClientHandler() }))
        {
            var tokenResponse = await client.RequestAuthorizationCodeTokenAsync(new AuthorizationCodeTokenRequest
            {
                Address = TokenEndpoint.AbsoluteUri,
                ClientId = m_Client.Id,
                ClientSecret = m_Client.Secret,
                Code = authorizationCode,
                RedirectUri = redirectUri
            }, cancellationToken);

            tokenResponse.HttpResponse?.EnsureSuccessStatusCode();

            if (tokenResponse.Exception != null)
                throw tokenResponse.Exception;

            return Extensions.TokenResponseExtensions.ToTokenContainer(tokenResponse);
        }
    }

    /// <summary>
    /// Sign in with user name and password (resource owner grant) and store the token.
    /// </summary>
    public async Task AuthenticateAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        using (var client = new HttpClient(new DeviceNameMessageHandler(m_Options) { InnerHandler = new HttpClientHandler() }))
        {
            var tokenResponse = await client.RequestPasswordTokenAsync(new PasswordTokenRequest
            {
                Address = TokenEndpoint.AbsoluteUri,
                ClientId = m_Client.Id,
                ClientSecret = m_Client.Secret,
                Scope = m_Client.Scope,
                UserName = username,
                Password = password
            }, cancellationToken);

            tokenResponse.EnsureSuccess();

            await m_TokenStore.SaveAsync(Extensions.TokenResponseExtensions.ToTokenContainer(tokenResponse), cancellationToken);
        }
    }

    /// <summary>
    /// Exchange the authorisation code and store the token.
    /// </summary>
    public async Task AuthenticateAuthorizationCodeAsync(string authorizationCode, string redirectUri, CancellationToken cancellationToken = default)
    {
        var token = await ExchangeAuthorizationCodeForTokenAsync(authorizationCode, redirectUri, cancellationToken);
        await m_TokenStore.SaveAsync(token, cancellationToken);
    }

    /// <summary>
    /// Get user info for the stored access token, or null when there is none.
    /// </summary>
    public async Task<IdentityToken> GetIdentityTokenAsync(CancellationToken cancellationToken = default)
    {
        var accessToken = await GetAccessTokenAsync(cancellationToken);
        return accessToken == null ? null : await GetIdentityTokenAsync(accessToken, cancellationToken);
    }

    /// <summary>
    /// The stored access token, or null.
    /// </summary>
    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        return (await m_TokenStore.GetAsync(cancellationToken))?.AccessToken;
    }

    /// <summary>
    /// Get user info.
    /// </summary>
    /// <param name="accessToken">An OAuth2 token.</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>User info.</returns>
    public async Task<IdentityToken> GetIdentityTokenAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        using (var client = new HttpClient(new DeviceNameMessageHandler(m_Options) { InnerHandler = new HttpClientHandler() }))
        {
            var userInfoResponse = await client.GetUserInfoAsync(new UserInfoRequest
            {
                Address = UserInfoEndpoint.AbsoluteUri,
                Token = accessToken
            }, cancellationToken);

            if (userInfoResponse.Exception != null)
                throw userInfoResponse.Exception;

            userInfoResponse.EnsureSuccess();

            return await JsonConvertHelper.DeserializeObjectAsync<IdentityToken>(userInfoResponse.Raw, cancellationToken);
        }
    }

    /// <summary>
    /// Refresh token using stored credentials in <see cref="IClient"/>.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task RefreshAccessToken(CancellationToken cancellationToken = default)
    {
        // Wait 30 seconds for lock, this will throw an exception in case of deadlock.
        if (!await RefreshSepmaphore.WaitAsync(TimeSpan.FromSeconds(30), cancellationToken))
            throw new ApiException("Could not refresh token due to semaphore.", StatusCode.ConnectionError);

        try
        {
            var tokenContainer = await m_TokenStore.GetAsync();
            if (tokenContainer != null && tokenContainer.Issued.AddSeconds(10) > DateTime.Now)
            {
                Logger.Debug($"Token was issued less than 10 seconds ago. Skip refresh..");
                return;
            }

            if (string.IsNullOrEmpty(tokenContainer?.RefreshToken))
                throw new ApiException("No refresh token was present.", StatusCode.Unauthorized);

            using (var client = new HttpClient(new DeviceNameMessageHandler(m_Options) { InnerHandler = new HttpClientHandler() }))
            {
                var tokenResponse = await client.RequestRefreshTokenAsync(new RefreshTokenRequest
                {
                    Address = TokenEndpoint.AbsoluteUri,
                    ClientId = m_Client.Id,
                    ClientSecret = m_Client.Secret,
                    RefreshToken = tokenContainer.RefreshToken
                });

                if (tokenResponse.Exception != null)
                    throw tokenResponse.Exception;

                tokenResponse.EnsureSuccess();

                await m_TokenStore.SaveAsync(Extensions.TokenResponseExtensions.ToTokenContainer(tokenResponse));

                Logger.Debug($"Token refreshed.");
            }
        }
        finally
        {
            // Release lock, some may already be waiting for our new access token.
            RefreshSepmaphore.Release();
        }
    }

    /// <summary>
    /// Http message handler which adds <see cref="ServiceOptions.UserAgent" /> to all requests.
    /// </summary>
    private sealed class DeviceNameMessageHandler : DelegatingHandler
    {
        private readonly ServiceOptions m_Options;

        public DeviceNameMessageHandler(ServiceOptions options)
        {
            m_Options = options ?? throw new ArgumentNullException(nameof(options));
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Headers.UserAgent.ParseAdd(m_Options.UserAgent.ToString());
            request.Headers.Add("X-DEVICENAME", Environment.MachineName);

            return base.SendAsync(request, cancellationToken);
        }
    }

    #region IDisposable

    /// <summary>
    /// Destroys the instance.
    /// </summary>
    ~IdentityService() => Cleanup();

    private bool m_Disposed;

    private bool Disposed
    {
        [MethodImpl(MethodImplOptions.Synchronized)]
        get => m_Disposed;
    }

    /// <summary>
    /// Performs all cleanup steps.
    /// </summary>
    private void Cleanup()
    {
        try
        {
            // Free semaphore here.
            RefreshSepmaphore?.Dispose();
        }
        catch
        {
            // Ignore disposing errors..
        }
    }

    /// <summary>
    /// Disposes this instance.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Dispose()
    {
        if (!m_Disposed)
        {
            Cleanup();

            m_Disposed = true;
            GC.SuppressFinalize(this);
        }
    }
    #endregion
}
