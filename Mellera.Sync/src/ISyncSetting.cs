/*
 * Read-only settings for one sync pair: license, local and remote replica ids, root folder, local
 * and metadata paths, the upload size limit, and the excluded folders and files.
 */
using System;
using System.Collections.Generic;

namespace Mellera.Sync
{
    public interface ISyncSetting
    {
        Guid LicenseId { get; }
        string LicenseName { get; }
        Guid LocalReplicaId { get; }
        Guid RemoteReplicaId { get; }
        Guid RootFolderId { get; }
        string LocalPath { get;  }
        string MetaDataDirectory { get; } 
        long MaxUploadFileSize { get; } 
        IEnumerable<string> ExcludedFolders { get; } 
        IEnumerable<string> ExcludedFiles { get; }
    }
}
