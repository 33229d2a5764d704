/*
 * A read-only sync event: id, path, time, kind and owning root folder.
 */
using System;

namespace Mellera.Sync.Common.Entities
{
    public interface ISyncEventItem
    {
        int Id { get; }
        string FullPath { get; }
        DateTime Time { get; }
        SyncEventType Type { get; }
        Guid RootFolderId { get; }
    }
}
