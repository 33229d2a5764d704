/*
 * Contract for managing sync clients: listing them, reading or deleting one by Guid, and
 * registering a new one, plus fetching the sync policy and sync info.
 */
using Mellera.Api4.Wrapper.Entities;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Mellera.Api4.Wrapper.Services
{
    public interface ISyncClientsService : IServiceBase
    {
        Task DeleteClientAsync(System.Guid id, CancellationToken cancellationToken = default);
        Task<SyncClients> GetClientsAsync(CancellationToken cancellationToken = default);
        Task<SyncPolicy> GetPolicyAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// The caller supplies the new client's Guid, the same id that GetClientAsync and
        /// DeleteClientAsync later take.
        /// </summary>
        Task<Client> RegisterClientAsync(System.Guid id, string name, CancellationToken cancellationToken = default);
        Task<SyncInfo> GetInfoAsync(CancellationToken cancellationToken = default);
        Task<Client> GetClientAsync(System.Guid id, CancellationToken cancellationToken = default);
    }
}
