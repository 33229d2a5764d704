/*
 * A read-only sync folder: replica ids, root folder id, local path and team flag.
 */
using System;

namespace Mellera.Sync.Common.Entities
{
    public interface ISyncFolder
    {
        Guid LocalReplicaId { get; }
        Guid RemoteReplicaId { get; }
        Guid RootFolderId { get; }
        string LocalPath { get; }
        bool IsTeam { get; }
    }
}
