/*
 * Decorator around another IBackupClientsService that caches only the backup policy. The policy is
 * stored under the fixed key "backupPolicy" in the ICache passed in. Every other call goes
 * straight to the inner service. Registering or deleting a client leaves the cached policy as it
 * is.
 */
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Extensions;
using System;
using System.Threading.Tasks;
using System.Threading;

namespace Mellera.Api4.Wrapper.Services.Caching
{
    public class CachingBackupClientsService : IBackupClientsService
    {
        private readonly IBackupClientsService m_Inner;
        private readonly ICache<BackupPolicy> m_BackupPolicyCache;

        /// <summary>
        /// Both dependencies are required. The first null one is reported by its parameter name.
        /// </summary>
        public CachingBackupClientsService(IBackupClientsService internalBackupClientsService, ICache<BackupPolicy> backupPolicyCache)
        {
            if (internalBackupClientsService == null)
            {
                throw new ArgumentNullException(nameof(internalBackupClientsService));
            }

            if (backupPolicyCache == null)
            {
                throw new ArgumentNullException(nameof(backupPolicyCache));
            }

            this.m_Inner = internalBackupClientsService;
            this.m_BackupPolicyCache = backupPolicyCache;
        }

        /// <summary>
        /// Forwarded unchanged. The policy cache is not evicted.
        /// </summary>
        public async Task DeleteClientAsync(Guid id, CancellationToken cancellationToken)
        {
            await this.m_Inner.DeleteClientAsync(id, cancellationToken);
        }

        public async Task<BackupClient> GetClientAsync(Guid id, CancellationToken cancellationToken)
        {
            return await this.m_Inner.GetClientAsync(id, cancellationToken);
        }

        public async Task<BackupClients> GetClientsAsync(CancellationToken cancellationToken)
        {
            return await this.m_Inner.GetClientsAsync(cancellationToken);
        }

        public async Task<BackupPolicy> GetPolicyAsync(CancellationToken cancellationToken)
        {
            // The key is constant, so one cache instance holds a single policy. On a cache hit,
            // the cancellation token is never used, because it reaches only the inner call made on
            // a miss. A null policy from the inner service is not cached, so it will be fetched
            // again next time.
            return await this.m_BackupPolicyCache.GetAsync(@"backupPolicy", async () =>
            {
                return await this.m_Inner.GetPolicyAsync(cancellationToken);
            });
        }

        /// <summary>
        /// Forwarded unchanged. The result is not cached.
        /// </summary>
        public async Task<BackupClient> RegisterClientAsync(Guid id, string name, CancellationToken cancellationToken)
        {
            return await this.m_Inner.RegisterClientAsync(id, name, cancellationToken);
        }

        public async Task SetQueueSizeAsync(Guid id, long queuesize, CancellationToken cancellationToken)
        {
            await this.m_Inner.SetQueueSizeAsync(id, queuesize, cancellationToken);
        }

        /// <summary>
        /// Aborts the inner service, which does the actual requests.
        /// </summary>
        public void Abort()
        {
            m_Inner.Abort();
        }
    }
}
