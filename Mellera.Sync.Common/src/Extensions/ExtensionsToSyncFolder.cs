/*
 * Extension methods for a sync folder. One removes the two metadata files named after its local
 * and remote replica ids from the local app data directory. The other fetches its exclude folders
 * by local replica id inside a transaction scope.
 */
using System.Collections.Generic;
using System.IO;
using System.Transactions;
using Mellera.Sync.Common.Dao;
using Mellera.Sync.Common.Entities;
using Mellera.Sync.Common.Helpers;

namespace Mellera.Sync.Common.Extensions
{
    public static class ExtensionsToSyncFolder
    {
        public static void DeleteMetadataFiles(this ISyncFolder syncFolder)
        {
            var localAppDir = ApplicationHelper.GetLocalAppDataDirectory();
            // File.Delete raises no error when the file is already gone, so a missing metadata
            // file does not stop the second delete.
            File.Delete(Path.Combine(localAppDir, syncFolder.LocalReplicaId + ".md"));
            File.Delete(Path.Combine(localAppDir, syncFolder.RemoteReplicaId + ".md"));
        }

        public static IEnumerable<string> GetExcludeFolders(this ISyncFolder syncFolder, ISyncFolderDao syncFolderDao)
        {
            IEnumerable<string> excludeFolders;
            using (var trans = new TransactionScope())
            {
                excludeFolders = syncFolderDao.GetExcludeFolders(syncFolder.LocalReplicaId);
                trans.Complete();
            }
            return excludeFolders;
        }
    }
}
