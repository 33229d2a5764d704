/*
 * Defines the home and common root kinds, a parallel HOME/TEAM type, and a cancellable async check
 * of directory ids against a root's directory list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Mellera.Sync.Interfaces
{
    public enum SyncRoot
    {
        Home,
        Common
    }

    public enum SyncType
    {
        HOME,
        TEAM
    }
    
    public interface ISyncWatcher
    {
        Task<bool> IsInDirectoryList(IEnumerable<Guid> dirIdList, SyncRoot syncRoot, CancellationToken cancellationToken = default(CancellationToken));
    }
}
