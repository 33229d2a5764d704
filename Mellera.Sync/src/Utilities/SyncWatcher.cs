using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Services;
using Mellera.Sync.Common.Dao;
using Mellera.Sync.Common.Extensions;
using Mellera.Sync.Interfaces;

namespace Mellera.Sync.Utilities
{
    /// <summary>
    /// The default IInternalClientService: it hands every listing on to the inner service (the wrapper's
    /// InternalClientService, registered after it) and tells RemoteEventWatcher whether changed directories
    /// lie in a synced root.
    /// </summary>
    public class SyncWatcher : IInternalClientService, ISyncWatcher
    {
        private readonly IInternalClientService m_InternalClientService;

        private readonly ISyncFolderDao m_SyncFolderDao;

        public SyncWatcher(IInternalClientService internalClientService, ISyncFolderDao syncFolderDao)
        {
            m_InternalClientService = internalClientService ?? throw new ArgumentNullException("internalClientService");
            m_SyncFolderDao = syncFolderDao ?? throw new ArgumentNullException("syncFolderDao");
        }

        /// <summary>
        /// True when any of the ids is the chosen root's folder or a folder below it. A root that is not synced
        /// here (no team folder) holds none.
        /// </summary>
        public async Task<bool> IsInDirectoryList(IEnumerable<Guid> dirIdList, SyncRoot syncRoot, CancellationToken cancellationToken = default(CancellationToken))
        {
            var syncFolder = syncRoot == SyncRoot.Common ? m_SyncFolderDao.GetCommonHomeFolder() : m_SyncFolderDao.GetSyncHomeFolder();
            if (syncFolder == null)
                return false;

            var root = await m_InternalClientService.GetDirectoryListAsync(syncFolder.RootFolderId, cancellationToken);
            return root.Dirs.Any(d => dirIdList.Contains(d.Id));
        }

        public Task<Root> GetDirectoryListAsync(Guid folderId, CancellationToken cancellationToken = default(CancellationToken))
        {
            return m_InternalClientService.GetDirectoryListAsync(folderId, cancellationToken);
        }

        public Task<Root> GetFileListAsync(Guid folderId, CancellationToken cancellationToken = default(CancellationToken))
        {
            return m_InternalClientService.GetFileListAsync(folderId, cancellationToken);
        }

        public void Abort()
        {
            m_InternalClientService.Abort();
        }
    }
}
