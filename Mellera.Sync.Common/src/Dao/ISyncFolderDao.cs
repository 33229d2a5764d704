/*
 * Stores sync folder records, plus a list of excluded folder strings for each folder id. The
 * second Save builds a record from its separate values.
 */
using System;
using System.Collections.Generic;
using Mellera.Sync.Common.Entities;
namespace Mellera.Sync.Common.Dao
{
    public interface ISyncFolderDao
    {
        void Delete();
        IEnumerable<ISyncFolder> GetAll();
        IEnumerable<string> GetExcludeFolders(Guid Id);
        ISyncFolder Save(ISyncFolder syncFolder);
        ISyncFolder Save(Guid localReplicaId, Guid remoteReplicaId, Guid rootFolderId, string localPath, bool isTeam);
        void SetExcludeFolders(Guid Id, IEnumerable<string> folders);
    }
}
