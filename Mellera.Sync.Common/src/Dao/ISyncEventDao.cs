/*
 * Asynchronous store of sync event items. It can read the newest items, save one item or many, and
 * delete by root folder or clear everything. Each call takes an optional cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Mellera.Sync.Common.Entities;

namespace Mellera.Sync.Common.Dao
{
    public interface ISyncEventDao
    {
        Task<IEnumerable<ISyncEventItem>> GetAll(int top = -1, CancellationToken cancellationToken = default(CancellationToken));
        Task<ISyncEventItem> Save(ISyncEventItem syncEvent, CancellationToken cancellationToken = default(CancellationToken));
        Task Save(IEnumerable<ISyncEventItem> syncEvent, CancellationToken cancellationToken = default(CancellationToken));
        /// <summary>
        /// Takes the same kind of id that ISyncEventItem.RootFolderId exposes.
        /// </summary>
        Task Delete(System.Guid rootFolderId, CancellationToken cancellationToken = default(CancellationToken));
        Task DeleteAll(CancellationToken cancellationToken = default(CancellationToken));
    }
}
