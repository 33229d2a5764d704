using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Mellera.Api4.Wrapper.Configuration;
using Mellera.Api4.Wrapper.Converters;
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Exceptions.Mappers;
using Mellera.Api4.Wrapper.Exceptions.Mappers.Impl;
using Mellera.Api4.Wrapper.Extensions;

namespace Mellera.Api4.Wrapper.Services.Impl;

/// <summary>
/// Provides methods for communicating with Api syncclient endpoints.
/// </summary>
public class SyncClientsService : ServiceBase, ISyncClientsService
{
    private readonly IExceptionMapper m_ClientExceptionMapper;

    /// <summary>
    /// Initializes a new instance of the <see cref="SyncClientsService"/> class.
    /// </summary>
    /// <param name="identityService">Identity service.</param>
    /// <param name="tokenStore">Store for OAuth2 tokens</param>
    /// <param name="options">Options used for setting up HTTP client.</param>
    public SyncClientsService(IIdentityService identityService, ITokenStore tokenStore, ServiceOptions options)
        : base(identityService, tokenStore, options)
    {
        m_ClientExceptionMapper = new SyncClientsExceptionMapper(new DefaultExceptionMapper());
    }

    /// <summary>
    /// Deletes a sync client.
    /// </summary>
    /// <param name="id">The client id.</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task DeleteClientAsync(Guid id, CancellationToken cancellationToken)
    {
        var response = await DeleteAsync($"v4/sync/clients/{id}", cancellationToken);
        response.EnsureSuccess(m_ClientExceptionMapper);
    }

    /// <summary>
    /// Get metadata about all synclients.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Return metadata about all synclients.</returns>
    public async Task<SyncClients> GetClientsAsync(CancellationToken cancellationToken)
    {
        var response = await GetAsync("v4/sync/clients", cancellationToken);
        response.EnsureSuccess(m_ClientExceptionMapper);

        var content = await response.Content.ReadAsStringAsync();        
        return await Task.Run(() => JsonConvertHelper.DeserializeObjectAsync< SyncClients>(content));
    }


    /// <summary>
    /// Registers a sync client.
    /// </summary>
    /// <param name="id">The client id.</param>
    /// <param name="name">name The friendly name (device).</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>A registered sync client</returns>
    public async Task<Client> RegisterClientAsync(Guid id, string name, CancellationToken cancellationToken)
    {            
        var request = new RegisterClientRequest() { Id = id, Name = name };

        var json = await JsonConvertHelper.SerializeObjectAsync(request, cancellationToken);
        HttpContent content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await PostAsync("v4/sync/clients", content, cancellationToken);
        response.EnsureSuccess(m_ClientExceptionMapper);

        return await JsonConvertHelper.DeserializeObjectAsync<Client>(await response.Content.ReadAsStringAsync(), cancellationToken);            
    }

    /// <summary>
    /// Get policy for SyncClients.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The sync policy.</returns>
    public async Task<SyncPolicy> GetPolicyAsync(CancellationToken cancellationToken)
    {
        var response = await GetAsync("v4/sync/policy", cancellationToken);
        response.EnsureSuccess();

        return await JsonConvertHelper.DeserializeObjectAsync <SyncPolicy>(await response.Content.ReadAsStringAsync(), cancellationToken);
    }

    /// <summary>
    /// Gets information about the SyncClients features.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Information about the sync features.</returns>
    public async Task<SyncInfo> GetInfoAsync(CancellationToken cancellationToken)
    {
        var response = await GetAsync("v4/sync/info", cancellationToken);
        response.EnsureSuccess();

        return await JsonConvertHelper.DeserializeObjectAsync<SyncInfo>(await response.Content.ReadAsStringAsync(), cancellationToken);            
    }

    /// <summary>
    /// Gets a sync client.
    /// </summary>
    /// <param name="id">The client id.</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The sync client.</returns>
    public async Task<Client> GetClientAsync(Guid id, CancellationToken cancellationToken)
    {
        var response = await GetAsync($"v4/sync/clients/{id}", cancellationToken);
        response.EnsureSuccess(m_ClientExceptionMapper);

        return await JsonConvertHelper.DeserializeObjectAsync<Client>(await response.Content.ReadAsStringAsync(), cancellationToken);
    }
}
