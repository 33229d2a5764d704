using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Mellera.Api4.Wrapper.Configuration;
using Mellera.Api4.Wrapper.Exceptions;

namespace Mellera.Api4.Wrapper.Services.Impl;

/// <summary>
/// Base class for public Api services.
/// </summary>
public abstract class ServiceBase : IServiceBase, IDisposable
{
    private readonly IIdentityService m_IdentityService;
    private readonly ITokenStore m_TokenStore;
    private readonly ServiceOptions m_Options;

    private HttpClient m_HttpClient;
    private readonly object m_HttpClientLock = new object();

    /// <summary>
    /// Gets the client used for sending requests.
    /// </summary>
    private HttpClient Client {
        get
        {
            lock (m_HttpClientLock)
            {
                if (m_HttpClient == null && m_Options.BaseUri != null)
                {
                    m_HttpClient = new HttpClient(new HttpBearerTokenHandler(m_TokenStore, new DynamicHeaderHandler(m_Options.AdditionalHeaders, new HttpClientHandler())))
                    {
                        BaseAddress = m_Options.BaseUri
                    };

                    m_HttpClient.DefaultRequestHeaders.UserAgent.ParseAdd(m_Options.UserAgent.ToString());
                    m_HttpClient.Timeout = new TimeSpan(0,5,0);
                }
            }
            return m_HttpClient;
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ServiceBase"/> class.
    /// </summary>
    /// <param name="identityService">Identity service.</param>
    /// <param name="tokenStore">Store for OAuth2 tokens</param>
    /// <param name="options">Options used for setting up HTTP client.</param>
    public ServiceBase(IIdentityService identityService, ITokenStore tokenStore, ServiceOptions options)
    {
        if (identityService == null)
            throw new ArgumentNullException(nameof(identityService));

        if (tokenStore == null)
            throw new ArgumentNullException(nameof(tokenStore));

        if (options == null)
            throw new ArgumentNullException(nameof(options));

        m_IdentityService = identityService;
        m_TokenStore = tokenStore;
        m_Options = options;
    }

    /// <summary>
    /// Send a GET request.
    /// </summary>
    /// <param name="requestUri">Request URI.</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Response from API.</returns>
    protected Task<HttpResponseMessage> GetAsync(string requestUri, CancellationToken cancellationToken = default)
    {
        return GetAsync(requestUri, HttpCompletionOption.ResponseContentRead, cancellationToken);
    }

    /// <summary>
    /// Send a GET request with a completion option.
    /// </summary>
    /// <param name="requestUri">Request URI.</param>
    /// <param name="httpCompletionOption">When the operation should complete.</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Response from API.</returns>
    protected async Task<HttpResponseMessage> GetAsync(string requestUri, HttpCompletionOption httpCompletionOption, CancellationToken cancellationToken = default)
    {
        try
        {
            var resp = await Client.GetAsync(requestUri, httpCompletionOption, cancellationToken);
            if (resp.StatusCode == HttpStatusCode.Unauthorized && await HasRefreshToken(cancellationToken))
            {
                // If there is a refresh token lets try x and see if our access token has actually expired..
                await RefreshAccessToken(cancellationToken);

                resp.Dispose();
                resp = await Client.GetAsync(requestUri, httpCompletionOption, cancellationToken);
            }
            return resp;
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiException("Time out.", StatusCode.TimeOut, ex);
        }
    }

    /// <summary>
    /// Send a POST request.
    /// </summary>
    /// <param name="requestUri">Request URI.</param>
    /// <param name="content">Content to send to server.</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Response from API.</returns>
    protected async Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent content, CancellationToken cancellationToken)
    {
        try
        {
            using (var contentCopy = await CloneHttpContentAsync(content))
            {
                var resp = await Client.PostAsync(requestUri, content, cancellationToken);
                if (resp.StatusCode == HttpStatusCode.Unauthorized && await HasRefreshToken(cancellationToken))
                {
                    // If there is a refresh token lets try x and see if our access token has actually expired..
                    await RefreshAccessToken(cancellationToken);

                    resp.Dispose();
                    resp = await Client.PostAsync(requestUri, contentCopy, cancellationToken);
                }
                return resp;
            }
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiException("Time out.", StatusCode.TimeOut, ex);
        }
    }

    /// <summary>
    /// Send a PUT request.
    /// </summary>
    /// <param name="requestUri">Request URI.</param>
    /// <param name="content">Content to send to server.</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Response from API.</returns>
    protected async Task<HttpResponseMessage> PutAsync(string requestUri, HttpContent content, CancellationToken cancellationToken)
    {
        try
        {
            using (var contentCopy = await CloneHttpContentAsync(content))
            {
                var resp = await Client.PutAsync(requestUri, content, cancellationToken);
                if (resp.StatusCode == HttpStatusCode.Unauthorized && await HasRefreshToken(cancellationToken))
                {
                    // If there is a refresh token lets try x and see if our access token has actually expired..
                    await RefreshAccessToken(cancellationToken);

                    resp.Dispose();
                    resp = await Client.PutAsync(requestUri, contentCopy, cancellationToken);
                }
                return resp;
            }
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiException("Time out.", StatusCode.TimeOut, ex);
        }
    }

    /// <summary>
    /// Send a DELETE request.
    /// </summary>
    /// <param name="requestUri">Request URI.</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Response from API.</returns>
    protected async Task<HttpResponseMessage> DeleteAsync(string requestUri, CancellationToken cancellationToken)
    {
        try
        {
            var resp = await Client.DeleteAsync(requestUri, cancellationToken);
            if (resp.StatusCode == HttpStatusCode.Unauthorized && await HasRefreshToken(cancellationToken))
            {
                // If there is a refresh token lets try x and see if our access token has actually expired..
                await RefreshAccessToken(cancellationToken);

                resp.Dispose();
                resp = await Client.DeleteAsync(requestUri, cancellationToken);
            }
            return resp;
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiException("Time out.", StatusCode.TimeOut, ex);
        }
    }

    /// <summary>
    /// Send a request.
    /// </summary>
    /// <param name="request">HttpRequestMessage with information about the request.</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Response from API.</returns>
    protected async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var resp = await Client.SendAsync(request, cancellationToken);
        if (resp.StatusCode == HttpStatusCode.Unauthorized && await HasRefreshToken(cancellationToken))
        {
            // If there is a refresh token lets try x and see if our access token has actually expired..
            await RefreshAccessToken(cancellationToken);

            resp.Dispose();
            // A request message can be sent only once, so the retry sends a copy.
            var retry = new HttpRequestMessage(request.Method, request.RequestUri) { Content = request.Content };
            foreach (var header in request.Headers)
                retry.Headers.TryAddWithoutValidation(header.Key, header.Value);
            resp = await Client.SendAsync(retry, cancellationToken);
        }
        return resp;
    }

    /// <summary>
    /// Cancel all pending requests on this instance.
    /// </summary>
    public void Abort()
    {
        Client?.CancelPendingRequests();
    }

    /// <summary>
    /// Check if we have a refresh token.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    private async Task<bool> HasRefreshToken(CancellationToken cancellationToken)
    {
        return await m_TokenStore.GetAsync(cancellationToken) is {RefreshToken: { Length: > 0 }};
    }

    /// <summary>
    /// Refresh access token using <see cref="IIdentityService.RefreshAccessToken(CancellationToken)"/>
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    private async Task RefreshAccessToken(CancellationToken cancellationToken)
    {
        // dont want to depend on IWebApiService here..
        await m_IdentityService.RefreshAccessToken(cancellationToken);
    }

    /// <summary>
    /// Clones an HttpContent object by first serializing its contents asynchronously and then creating a new HttpContent object from the serialized data.
    /// </summary>
    /// <param name="content">The HttpContent object to clone.</param>
    /// <returns>A new cloned HttpContent object with the serialized content.</returns>
    /// <exception cref="ArgumentNullException">Thrown when the input content is null.</exception>
    private static async Task<HttpContent> CloneHttpContentAsync(HttpContent content)
    {
        if (content == null)
            throw new ArgumentNullException(nameof(content));
        
        // Task 71950: HttpClient.SendAsync can fail with ObjectDisposedException on StreamContent.
        // Fix with workaround witch will clone content to memory and use this as a copy.
        
        var ms = new MemoryStream();
        await content.CopyToAsync(ms).ConfigureAwait(continueOnCapturedContext: false);
        ms.Position = 0;
        HttpContent contentCopy = new StreamContent(ms);

        if (content.Headers != null)
            foreach (var h in content.Headers)
                contentCopy.Headers.Add(h.Key, h.Value);
        
        return contentCopy;
    }

    /// <summary>
    /// Will add access token to all requests if we have any.
    /// </summary>
    private class HttpBearerTokenHandler : DelegatingHandler
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly ITokenStore m_TokenStore;

        public HttpBearerTokenHandler(ITokenStore tokenStore, HttpMessageHandler innerHandler): base(innerHandler)
        {
            m_TokenStore = tokenStore ?? throw new ArgumentNullException(nameof(tokenStore));
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var accessToken = await GetAccessTokenAsync(cancellationToken);
            if (!string.IsNullOrEmpty(accessToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                Logger.Debug("Adding access token to header.");
            }
            
            return await base.SendAsync(request, cancellationToken);
        }

        private async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken)
        {
            return (await m_TokenStore.GetAsync(cancellationToken))?.AccessToken;
        }
    }

    private class DynamicHeaderHandler : DelegatingHandler
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private IDictionary<string,string> m_AdditionalHeaders;

        public DynamicHeaderHandler(IDictionary<string, string> additionalHeaders, HttpMessageHandler innerHandler)
            : base(innerHandler)
        {
            if(additionalHeaders == null)
                throw new ArgumentNullException(nameof(additionalHeaders));

            m_AdditionalHeaders = additionalHeaders;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            foreach (var header in m_AdditionalHeaders)
            {
                if (!request.Headers.Contains(header.Key))
                {
                    request.Headers.Add(header.Key, header.Value);
                    Logger.Debug($"Adding header. Key: {header.Key} Value: {header.Value}");
                }
            }

            return await base.SendAsync(request, cancellationToken);
        }
    }
        
    #region IDisposable

    ~ServiceBase() => Cleanup();

    private bool m_Disposed;

    private bool Disposed
    {
        [MethodImpl(MethodImplOptions.Synchronized)]
        get => m_Disposed;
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

    /// <summary>
    /// Perform all cleanup steps before this instance is destroyed.
    /// </summary>
    private void Cleanup()
    {
        try
        {
            m_HttpClient?.Dispose();
        }
        catch
        {
            // Ignore disposing errors..
        }
    }
    #endregion
}
