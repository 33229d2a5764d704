/*
 * Async operations on backup clients: list them all, fetch, register or delete one by Guid, read
 * the backup policy, and set a client's queue size. Each call accepts an optional cancellation
 * token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Mellera.Api4.Wrapper.Entities;

namespace Mellera.Api4.Wrapper.Services
{
    public interface IBackupClientsService : IServiceBase
    {
		Task<BackupClients> GetClientsAsync(CancellationToken cancellationToken = default);
		Task DeleteClientAsync(Guid id, CancellationToken cancellationToken = default);
		Task<BackupClient> GetClientAsync(Guid id, CancellationToken cancellationToken = default);
		Task<BackupPolicy> GetPolicyAsync(CancellationToken cancellationToken = default);
		Task<BackupClient> RegisterClientAsync(Guid id, string name, CancellationToken cancellationToken = default);
		Task SetQueueSizeAsync(Guid id, long queuesize, CancellationToken cancellationToken = default);

	}
}
