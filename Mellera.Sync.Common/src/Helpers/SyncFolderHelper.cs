using System;
using System.Linq;
using System.Transactions;
using Mellera.Sync.Common.Dao;
using Mellera.Sync.Common.Entities;
using Mellera.Sync.Common.Ioc;

namespace Mellera.Sync.Common.Helpers
{
    /// <summary>
    /// Matches the sync folder whose LocalPath is the path or a folder above it, preferring the
    /// longest match so nested folders win over their parents.
    /// </summary>
    public static class SyncFolderHelper
    {
        public static ISyncFolder GetSyncFolderFromFilePath(string path)
        {
            ISyncFolder syncFolder = null;
            var syncFolderDao = Container.Instance.Resolve<ISyncFolderDao>();
            using (var trans = new TransactionScope())
            {
                // A case-sensitive prefix test that ends at a separator, so a path differing only in
                // letter case finds nothing and a sibling folder whose name starts alike is not inside.
                syncFolder = syncFolderDao.GetAll()
                                          .Where(s => path == s.LocalPath || path.StartsWith(s.LocalPath.TrimEnd('\\', '/') + "\\", StringComparison.Ordinal) || path.StartsWith(s.LocalPath.TrimEnd('\\', '/') + "/", StringComparison.Ordinal))
                                          .OrderByDescending(s => s.LocalPath.Length)
                                          .FirstOrDefault();

                trans.Complete();
            }

            return syncFolder;
        }
    }
}
