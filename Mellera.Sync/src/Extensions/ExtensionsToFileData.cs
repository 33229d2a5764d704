/*
 * Extension methods turn a sync framework FileData into the API wrapper's file or folder metadata
 * under a given parent id. Each method accepts only its own kind of entry and throws
 * ArgumentException for the other, so callers must branch on IsDirectory before choosing one.
 */
using System;
using Microsoft.Synchronization.Files;
using Mellera.Api4.Wrapper.Entities;

namespace Mellera.Sync.Extensions
{
    internal static class ExtensionsToFileData
    {
        internal static FileMetadata ToFileMetadata(this FileData fileData, Guid parentId)
        {
            if (fileData.IsDirectory)
            {
                throw new ArgumentException("FileData is not a file!");
            }

            var fileMetadata = new FileMetadata
                               {
                                   Accessed = fileData.LastAccessTime,
                                   Attributes = (short)fileData.Attributes,
                                   Created = fileData.CreationTime,
                                   FileName = fileData.Name,
                                   FileSize = fileData.Size,
                                   LockID = Guid.Empty.ToString(),
                                   Modified = fileData.LastWriteTime,
                                   ParentId = parentId
                               };

            return fileMetadata;
        }

        internal static FolderMetadata ToFolderMetadata(this FileData fileData, Guid parentId)
        {
            if (fileData.IsDirectory == false)
            {
                throw new ArgumentException("FileData is not a directory!");
            }

            var folderMetadata = new FolderMetadata
                                 {
                                     ParentId = parentId,
                                     Name = fileData.Name,
                                     Created = fileData.CreationTime,
                                     Modified = fileData.LastWriteTime,
                                     Accessed = fileData.LastAccessTime,
                                     Attributes = (short)System.IO.FileAttributes.Directory
                                 };
            return folderMetadata;
        }
    }
}
