/*
 * Asynchronous store of transfer events: read the newest, save one, clear all. Here top has no
 * default. TransferEventDao passes it to a SQLite LIMIT, where a negative value returns all rows.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Mellera.Sync.Common.Entities;
namespace Mellera.Sync.Common.Dao
{
    public interface ITransferEventDao
    {
        Task<IEnumerable<ITransferEventItem>> GetAll(int top, CancellationToken cancellationToken = default(CancellationToken));
        Task<ITransferEventItem> Save(ITransferEventItem syncTransferEvent, CancellationToken cancellationToken = default(CancellationToken));
        Task DeleteAll(CancellationToken cancellationToken = default(CancellationToken));
    }
}
