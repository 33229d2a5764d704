/*
 * Keeps a path-keyed cache of the remote items under one sync root and applies local changes to
 * the remote service: it creates folders, uploads files in resumable chunks, moves items and
 * deletes them. EnumerateAll has to run first, because it builds the cache that GetByPath,
 * InsertItem, MoveItem and DeleteItem read or change. Each change call first resolves the remote
 * parent folder through FindParent, which looks the parent path up in the cache and can create
 * missing folders on the server. The parent folder ids touched along the way collect in
 * ChangedDirectories. Abort stops all four services and cancels the token that download streams
 * use, and Dispose releases that token source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft.Synchronization.Files;
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Exceptions;
using Mellera.Api4.Wrapper.Services;
using Mellera.Sync.Extensions;
using Mellera.Sync.Helpers;
using Mellera.Sync.Models;
using Mellera.Sync.Utilities;

namespace Mellera.Sync
{
    public class RemoteStore : IRemoteStore, IDisposable
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IInternalClientService m_InternalClientService;
        private readonly IFilesService m_FileService;
        private readonly IUploadService m_UploadService;
        private readonly IDownloadService m_DownloadService;
        /// <summary>
        /// Keys are paths run through PathCleaner.FixPath. The field stays null until EnumerateAll
        /// first runs, so the methods that index it need that call made first.
        /// </summary>
        private IDictionary<string, ResourceItem> m_ResourceItems;
        /// <summary>
        /// The chunk size is 5,000,000 bytes. A 12,000,000-byte file goes up in chunks at offsets
        /// 0, 5,000,000 and 10,000,000, if the server reports full progress after each chunk.
        /// </summary>
        private const int CHUNK_SIZE = 5 * 1000 * 1000;

        /// <summary>
        /// Each download StreamWrapper made in GetDataRetriever gets this token. Abort cancels it
        /// and Cleanup disposes it.
        /// </summary>
        private readonly CancellationTokenSource m_CancellationTokenSource =
                new CancellationTokenSource();

        /// <summary>
        /// Holds the ids of remote parent folders whose contents changed through this instance. It
        /// is a set, so repeated folders appear once.
        /// </summary>
        private HashSet<Guid> m_ChangedDirectories = new HashSet<Guid>();

        /// <summary>
        /// Returns the field itself, so callers see changes made after they read it.
        /// </summary>
        public IEnumerable<Guid> ChangedDirectories
        {
            get
            {
                return m_ChangedDirectories;
            }
        }

        public RemoteStore(IInternalClientService internalClientService, IFilesService fileService, 
                IUploadService uploadService, IDownloadService downloadService)
        {
            m_InternalClientService = internalClientService ?? throw new ArgumentNullException("internalClientService");
            m_FileService = fileService ?? throw new ArgumentNullException("fileService");
            m_UploadService = uploadService ?? throw new ArgumentNullException("uploadService");
            m_DownloadService = downloadService ?? throw new ArgumentNullException("downloadService");
        }

        public async Task<IDictionary<string, ResourceItem>> EnumerateAll(ISyncSetting syncSetting)
        {
            return await this.EnumerateAll(syncSetting.RootFolderId,
                    syncSetting.LocalPath, syncSetting.MaxUploadFileSize);
        }

        /// <summary>
        /// Fetches the remote tree only on the first call. Later calls return the same dictionary
        /// whatever arguments they pass, and localroot and maxFileSize are not read here. Two items
        /// that normalize to the same path would make Add throw.
        /// </summary>
        public async Task<IDictionary<string, ResourceItem>> EnumerateAll(Guid rootFolderRid, string localroot,
            long maxFileSize)
        {
            if (m_ResourceItems == null)
            {
                m_ResourceItems = new Dictionary<string, ResourceItem>();
                var root = await m_InternalClientService.GetFileListAsync(rootFolderRid);
                lock (m_ResourceItems)
                {
                    ResourceHelper.GetResourceItems(root).ToList().ForEach(
                        i => m_ResourceItems.Add(PathCleaner.FixPath(i.RelativePath), i));
                }
            }

            return m_ResourceItems;
        }

        /// <summary>
        /// Builds the content source for a cached remote item. The item's Modified must equal the
        /// LastWrite recorded in customMetadata, or the method throws. Directories get a null
        /// stream. Zero-size files get an empty MemoryStream, so no download starts. Other files
        /// get a StreamWrapper that downloads by Rid and honours the shared cancellation token.
        /// </summary>
        public FileDataRetriever GetDataRetriever(CustomMetadata customMetadata)
        {
            var resourceItem = GetByPath(customMetadata.RelativePath);
            Stream fileContent = null;

            // Check if modified, this could throw an exception.
            if (resourceItem.Modified != customMetadata.LastWrite)
            {
                throw new ApplicationException("Race condition");
            }

            if ((resourceItem.Attributes & FileAttributes.Directory) != FileAttributes.Directory)
            {
                if (resourceItem.Size == 0)
                {
                    fileContent = new MemoryStream();
                }
                else
                {
                    fileContent = new StreamWrapper(m_DownloadService, customMetadata.Rid, m_CancellationTokenSource.Token);
                }
            }

            return new FileDataRetriever(fileContent, resourceItem);
        }

        /// <summary>
        /// Creates a folder or uploads a file under the parent from FindParent, which creates
        /// missing folders here. Afterwards it caches the new item. For a folder, guid comes from
        /// created.Md5 and rid from created.Id. For a file, both come from the uploaded metadata
        /// id.
        /// </summary>
        public async Task<ResourceItem> InsertItem(FileData fileData, Stream dataStream, Guid rootFolderRid)
        {
            var guid = Guid.Empty;
            var rid = Guid.Empty;
            var parentRid = await FindParent(fileData.RelativePath, rootFolderRid);
            ResourceItem resourceItem;

            if (fileData.IsDirectory)
            {
                var folder = fileData.ToFolderMetadata(parentRid);
                var created = await m_FileService.CreateFolderAsync(folder);
                guid = created.Md5.Value;
                rid = created.Id;
            }
            else
            {
                Uri transactionId = null;
                UploadResult uploadResult = null;

                try
                {
                    var metadata = fileData.ToFileMetadata(parentRid);
                    transactionId = await m_UploadService.StartResumableAsync(metadata);
                    long offset = 0;

                    // Each pass copies up to CHUNK_SIZE bytes from the offset the server last
                    // reported, so the next chunk starts from the server's Progress rather than a
                    // local count. Because this is a do-while loop, an empty stream still sends
                    // one empty chunk.
                    do
                    {
                        var part = new MemoryStream();
                        CopyStreamPart(dataStream, part, offset, CHUNK_SIZE);
                        uploadResult = await m_UploadService.UploadChunkAsync(transactionId, part, offset, dataStream.Length);
                        offset = uploadResult.Progress;
                    } while (offset < dataStream.Length);
                }
                catch (Exception)
                {
                    // Once a transaction exists, any failure aborts it so partial chunks do not
                    // stay on the server. If the abort itself fails, that is only logged, and the
                    // original exception is rethrown with its stack.
                    if (transactionId != null)
                    {
                        // Clean up orphan chunks.
                        try
                        {
                            await m_UploadService?.AbortResumableAsync(transactionId);
                        }
                        catch (Exception e)
                        {
                            logger.Error("Could not abort resumable upload..", e);
                        }
                    }

                    throw;
                }

                guid = uploadResult.Metadata.Id;
                rid = guid;
            }

            resourceItem = new ResourceItem(guid, rid, fileData.RelativePath, fileData.Name,
                 fileData.CreationTime, fileData.LastWriteTime, fileData.LastAccessTime, fileData.Attributes, fileData.Size);

            string fixedPath = PathCleaner.FixPath(resourceItem.RelativePath);
            // The entry is removed first because Dictionary.Add throws on an existing key.
            // Together the two steps replace any entry at the same path.
            if (m_ResourceItems.ContainsKey(fixedPath))
            {
                m_ResourceItems.Remove(fixedPath);
            }

            m_ResourceItems.Add(fixedPath, resourceItem);

            m_ChangedDirectories.Add(parentRid);

            return resourceItem;
        }

        /// <summary>
        /// Re-uploads file content with the same chunked loop as InsertItem. For directories it
        /// only rebuilds the item. The returned item keeps the Id and Rid from customMetadata.
        /// Unlike InsertItem, this method leaves the cache entry as it was.
        /// </summary>
        public async Task<ResourceItem> UpdateItem(FileData fileData, CustomMetadata customMetadata, Stream dataStream, Guid rootFolderRid)
        {
            var parentId = await FindParent(fileData.RelativePath, rootFolderRid);

            if (!fileData.IsDirectory)
            {
                Uri transactionId = null;
                
                try
                {
                    try
                    {
                        var fileMetadata = fileData.ToFileMetadata(parentId);
                        transactionId = await m_UploadService.StartResumableAsync(fileMetadata);
                        long offset = 0;

                        do
                        {
                            var part = new MemoryStream();
                            CopyStreamPart(dataStream, part, offset, CHUNK_SIZE);
                            var result = await m_UploadService.UploadChunkAsync(transactionId, part, offset, dataStream.Length);
                            offset = result.Progress;

                        } while (offset < dataStream.Length);
                    }
                    catch (AggregateException ex) when (ex.InnerException != null)
                    {
                        // Replaces the AggregateException with its inner exception, so the outer
                        // handler and the caller see the underlying error.
                        throw ex.InnerException;
                    }
                }
                catch (Exception e)
                {
                    if (transactionId != null)
                    {
                        // Clean up orphan chunks.
                        await m_UploadService.AbortResumableAsync(transactionId);
                    }

                    throw e;
                }
            }

            var resourceItem = new ResourceItem(customMetadata.Id, customMetadata.Rid, fileData.RelativePath, fileData.Name,
                 fileData.CreationTime, fileData.LastWriteTime, fileData.LastAccessTime, fileData.Attributes, fileData.Size);

            m_ChangedDirectories.Add(parentId);

            return resourceItem;
        }

        /// <summary>
        /// Resolves the destination parent, creating missing folders, and the source parent, by
        /// lookup only. The item is then moved and renamed on the server by Rid. Finally the cache
        /// entry moves from the old normalized path to the new one, and both parents are marked
        /// changed.
        /// </summary>
        public async Task<ResourceItem> MoveItem(FileData fileData, CustomMetadata customMetadata, Guid rootFolderRid)
        {
            var newFolderParentRid = await FindParent(fileData.RelativePath, rootFolderRid);
            var fromFolderParentRid = await FindParent(customMetadata.RelativePath, rootFolderRid, false);

            await m_FileService.MovePathAsync(customMetadata.Rid, newFolderParentRid, fileData.Name);

            var resourceItem = new ResourceItem(customMetadata.Id, customMetadata.Rid, fileData.RelativePath, fileData.Name,
                 fileData.CreationTime, fileData.LastWriteTime, fileData.LastAccessTime, fileData.Attributes, fileData.Size);

            m_ResourceItems.Remove(PathCleaner.FixPath(customMetadata.RelativePath));
            m_ResourceItems.Add(PathCleaner.FixPath(resourceItem.RelativePath), resourceItem);

            m_ChangedDirectories.Add(newFolderParentRid);
            m_ChangedDirectories.Add(fromFolderParentRid);

            return resourceItem;
        }

        /// <summary>
        /// A FileNotFound response is taken to mean the item is already gone and is swallowed. In
        /// that case the source parent is not marked changed. Any other error propagates and skips
        /// the cache removal below.
        /// </summary>
        public async Task DeleteItem(CustomMetadata customMetadata, Guid rootFolderRid)
        {
            try
            {
                var fromFolderParentRid = await FindParent(customMetadata.RelativePath, rootFolderRid, false);

                await m_FileService.DeletePathAsync(customMetadata.Rid);

                m_ChangedDirectories.Add(fromFolderParentRid);
            }
            catch (ApiException e) when (e.StatusCode == StatusCode.FileNotFound)
            {
            }

            // Always remove from our list.
            m_ResourceItems.Remove(PathCleaner.FixPath(customMetadata.RelativePath));
        }

        /// <summary>
        /// Returns null when the normalized path is not in the cache.
        /// </summary>
        public ResourceItem GetByPath(string path)
        {
            m_ResourceItems.TryGetValue(PathCleaner.FixPath(path), out var resourceItem);

            return resourceItem;
        }

        /// <summary>
        /// Stops in-flight work on every service, then cancels the token so StreamWrapper downloads
        /// stop as well.
        /// </summary>
        public void Abort()
        {
            m_InternalClientService.Abort();
            m_FileService.Abort();
            m_UploadService.Abort();
            m_DownloadService.Abort();

            m_CancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Paths are relative to the sync root and use backslash separators. A path without a
        /// backslash sits directly under rootFolderId. Otherwise the parent path is looked up in
        /// the cache. If the parent is absent and creation is allowed, one folder is created per
        /// segment, each under the folder created before it. For example, "a\b\c.txt" with "a\b"
        /// not cached creates "a" under the root and "b" under "a", then returns the id of "b".
        /// With creation off, a missing parent yields rootFolderId.
        /// </summary>
        private async Task<Guid> FindParent(string path, Guid rootFolderId, bool createIfNotExsist = true)
        {
            try
            {
                var parent = rootFolderId;
                if (path.IndexOf('\\') != -1)
                {
                    var parentPath = path.Substring(0, path.LastIndexOf('\\'));

                    var parentResource = GetByPath(parentPath);
                    if (parentResource != null)
                    {
                        parent = parentResource.Rid;
                    }
                    else
                    {
                        if (createIfNotExsist)
                        {
                            var parts = parentPath.Split(new char[] { '\\' });
                            foreach (var part in parts)
                            {
                                var newFolder = new FolderMetadata()
                                {
                                    ParentId = parent,
                                    Name = part,
                                    Attributes = (short)FileAttributes.Directory
                                };

                                var rcvFolder = await m_FileService.CreateFolderAsync(newFolder);
                                parent = rcvFolder.Id;
                            }
                        }
                    }
                }
                
                return parent;
            }
            catch (Exception e)
            {
                // Logs the path before rethrowing, so the log records which path failed.
                logger.Error($"Failed to find or create path \"{path}\". Rethrowing exception.", e);
                throw;
            }
        }

        /// <summary>
        /// Copies at most bytesToRead bytes from source, starting at offset, in reads of up to
        /// 262,144 bytes, and throttles after each write. It stops early at the end of source, so
        /// the last chunk can be shorter. The source must be seekable. At the end, dest is rewound
        /// so the upload reads it from the start.
        /// </summary>
        private static void CopyStreamPart(Stream source, Stream dest, 
            long offset, int bytesToRead)
        {
            var buffer = new byte[0x40000];

            source.Seek(offset, SeekOrigin.Begin);

            int count;
            while (bytesToRead > 0 &&
              (count = source.Read(buffer, 0, Math.Min(buffer.Length, bytesToRead))) > 0)
            {
                dest.Write(buffer, 0, count);
                bytesToRead -= count;
                UploadThrottling.Instance.Throttle(count);
            }

            dest.Seek(0, SeekOrigin.Begin);
        }

        private bool Disposed
        {
            // Synchronized, so the read takes the same instance lock that Dispose holds.
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return m_Disposed; }
        }

        /// <summary>
        /// Synchronized, so concurrent Dispose calls run Cleanup at most once. SuppressFinalize
        /// then keeps the finalizer from running Cleanup again.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Dispose()
        {
            if (!m_Disposed)
            {
                Cleanup();
                m_Disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Runs only for instances that were never disposed, and calls the same Cleanup.
        /// </summary>
        ~RemoteStore()
        {
            Cleanup();
        }

        /// <summary>
        /// An error while disposing the token source is logged rather than thrown, so neither
        /// Dispose nor the finalizer fails here.
        /// </summary>
        private void Cleanup()
        {
            try
            {
                m_CancellationTokenSource?.Dispose();
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        /// <summary>
        /// Only Dispose sets this flag, and the finalizer never reads it.
        /// </summary>
        private bool m_Disposed;
    }
}
