using System.Linq;
using System.Transactions;
using Mellera.Sync.Common.Dao;
using Mellera.Sync.Common.Entities;
using Mellera.Sync.Common.Ioc;

namespace Mellera.Sync.Common.Helpers
{
    /// <summary>
    /// Matches the sync folder whose LocalPath occurs in the path, preferring the longest match so
    /// nested folders win over their parents.
    /// </summary>
    public static class SyncFolderHelper
    {
        public static ISyncFolder GetSyncFolderFromFilePath(string path)
        {
            ISyncFolder syncFolder = null;
            var syncFolderDao = Container.Instance.Resolve<ISyncFolderDao>();
            using (var trans = new TransactionScope())
            {
                // Contains is a case-sensitive substring test, so a path differing only in letter
                // case finds nothing.
                syncFolder = syncFolderDao.GetAll()
                                          .Where(s => path.Contains(s.LocalPath))
                                          .OrderByDescending(s => s.LocalPath.Length)
                                          .FirstOrDefault();

                trans.Complete();
            }

            return syncFolder;
        }
    }
}
