/*
 * Decorator around another ISyncClientsService. It caches only the sync info and the sync policy,
 * each in its own ICache under a fixed key. Client listing, lookup, registration and deletion go
 * directly to the inner service. Those calls leave both caches unchanged. Abort is forwarded.
 */
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Extensions;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Mellera.Api4.Wrapper.Services.Caching
{
    public class CachingSyncClientsService : ISyncClientsService
    {
        private readonly ISyncClientsService m_Inner;
        /// <summary>
        /// A separate cache per value type. Each one holds a single entry under its constant key.
        /// </summary>
        private readonly ICache<SyncInfo> m_SyncInfoCache;
        private readonly ICache<SyncPolicy> m_SyncPolicyCache;
        /// <summary>
        /// All three dependencies are required. The first null one is named in the
        /// ArgumentNullException.
        /// </summary>
        public CachingSyncClientsService(ISyncClientsService internalSyncClientsService, ICache<SyncInfo> syncInfoCache, ICache<SyncPolicy> syncPolicyCache)
        {
            if (internalSyncClientsService == null)
            {
                throw new ArgumentNullException(nameof(internalSyncClientsService));
            }

            if (syncInfoCache == null)
            {
                throw new ArgumentNullException(nameof(syncInfoCache));
            }

            if (syncPolicyCache == null)
            {
                throw new ArgumentNullException(nameof(syncPolicyCache));
            }

            m_Inner = internalSyncClientsService;
            m_SyncInfoCache = syncInfoCache;
            m_SyncPolicyCache = syncPolicyCache;
        }

        /// <summary>
        /// Forwarded. Neither cache is touched, so cached info and policy survive the deletion.
        /// </summary>
        public async Task DeleteClientAsync(Guid id, CancellationToken cancellationToken)
        {
            await m_Inner.DeleteClientAsync(id, cancellationToken);
        }

        /// <summary>
        /// Not cached. Each call reaches the inner service.
        /// </summary>
        public async Task<Client> GetClientAsync(Guid id, CancellationToken cancellationToken)
        {
            return await m_Inner.GetClientAsync(id, cancellationToken);
        }

        public async Task<SyncClients> GetClientsAsync(CancellationToken cancellationToken)
        {
            return await m_Inner.GetClientsAsync(cancellationToken);
        }

        public async Task<SyncInfo> GetInfoAsync(CancellationToken cancellationToken)
        {
            // The key "syncInfo" is constant. On a miss, the inner service is called with the
            // token, and a non-null result is stored.
            return await this.m_SyncInfoCache.GetAsync(@"syncInfo", async () =>
            {
                return await this.m_Inner.GetInfoAsync(cancellationToken);
            });
        }

        public async Task<SyncPolicy> GetPolicyAsync(CancellationToken cancellationToken)
        {
            // Same path as GetInfoAsync, but under the key "syncPolicy" in the policy cache.
            return await this.m_SyncPolicyCache.GetAsync(@"syncPolicy", async () =>
            {
                return await m_Inner.GetPolicyAsync(cancellationToken);
            });
        }

        /// <summary>
        /// Forwarded. The newly registered client does not change the cached info or policy.
        /// </summary>
        public async Task<Client> RegisterClientAsync(Guid id, string name, CancellationToken cancellationToken)
        {
            return await m_Inner.RegisterClientAsync(id, name, cancellationToken);
        }

        public void Abort()
        {
            m_Inner.Abort();
        }
    }
}
