/*
 * Contract for the remote side of synchronization: enumerating items under a root folder into a
 * dictionary keyed by string, looking items up by relative path, creating, updating, moving and
 * deleting them relative to a root folder id, supplying a FileDataRetriever for an item's data,
 * and aborting work in progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Synchronization.Files;
using Mellera.Sync.Models;

namespace Mellera.Sync
{
    public interface IRemoteStore
    {
        IEnumerable<Guid> ChangedDirectories { get; }
        Task DeleteItem(CustomMetadata customMetadata, Guid rootFolderRid);
        Task<IDictionary<string, ResourceItem>> EnumerateAll(ISyncSetting syncSetting);
        Task<IDictionary<string, ResourceItem>> EnumerateAll(Guid rootFolderRid, string localroot, long maxFileSize);
        ResourceItem GetByPath(string relativePath);
        FileDataRetriever GetDataRetriever(CustomMetadata customMetadata);
        Task<ResourceItem> InsertItem(FileData fileData, Stream dataStream, Guid rootFolderRid);
        Task<ResourceItem> MoveItem(FileData fileData, CustomMetadata customMetadata, Guid rootFolderRid);
        Task<ResourceItem> UpdateItem(FileData fileData, CustomMetadata customMetadata, Stream dataStream, Guid rootFolderRid);
        void Abort();
    }
    
}
