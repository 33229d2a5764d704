/*
 * Wraps another IFilesService and caches its reads: single entries go into one cache and folder
 * listings into another, each keyed either by the id's string form or by the path exactly as
 * given. On a cache miss, the inner service is called to fill the entry. Every change is sent to
 * the inner service first, and the affected caches are cleared only after it returns. Abort passes
 * straight through.
 */
namespace Mellera.Api4.Wrapper.Services.Caching
{
    using Entities;
    using System;
    using System.Threading;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Extensions;

    public class CachingFilesService : IFilesService
    {
        /// <summary>
        /// Every call ends in this service, either directly or as the fill for a cache miss.
        /// </summary>
        private readonly IFilesService m_Inner;
        /// <summary>
        /// Holds folder listings, with ids and paths as keys in the same cache.
        /// </summary>
        private readonly ICache<IEnumerable<SGFile>> m_FilesCache;
        /// <summary>
        /// Holds single entries. A file fetched once by id and once by path is stored as two
        /// separate entries.
        /// </summary>
        private readonly ICache<SGPathFile> m_FileCache;

        /// <summary>
        /// All three dependencies are required; a null one throws ArgumentNullException naming that
        /// parameter.
        /// </summary>
        public CachingFilesService(IFilesService filesService, ICache<IEnumerable<SGFile>> FilesCache, ICache<SGPathFile> FileCache)
        {
            if (filesService == null)
            {
                throw new ArgumentNullException("filesService");
            }
            if (FilesCache == null)
            {
                throw new ArgumentNullException("FilesCache");
            }
            if (FileCache == null)
            {
                throw new ArgumentNullException("FileCache");
            }
            m_Inner = filesService;
            m_FilesCache = FilesCache;
            m_FileCache = FileCache;
        }
        public async Task<SGPathFile> GetFileAsync(Guid id, CancellationToken cancelationToken)
        {
           // The key is the Guid's default text form, so the same id always hits the same entry.
           return await m_FileCache.GetAsync(id.ToString(), async () =>
            {
                // The token is captured only by this fill delegate, so it reaches the inner call
                // on a miss but is never passed to the cache.
                return await m_Inner.GetFileAsync(id, cancelationToken);
            });
        }

        public async Task<SGPathFile> GetFileAsync(string path, CancellationToken cancelationToken)
        {
            // The path is used verbatim, so spellings that differ only in case or separators are
            // cached apart.
            return await m_FileCache.GetAsync(path, async () =>
            {
                return await m_Inner.GetFileAsync(path, cancelationToken);
            });
        }

        public async Task DeletePathAsync(Guid id, CancellationToken cancelationToken)
        {
            // The caches are cleared only after the service delete completes, so a failed delete
            // leaves them. Entries keyed by path and the listings are not known by id, so all go.
            await m_Inner.DeletePathAsync(id, cancelationToken);
            await m_FileCache.ClearAsync();
            await m_FilesCache.ClearAsync();
        }

        public async Task DeletePathAsync(Guid id, int version, CancellationToken cancelationToken)
        {
            // Like the unversioned overload, this clears both caches entirely, because entries
            // cannot be looked up by id and version.
            await m_Inner.DeletePathAsync(id, version, cancelationToken);
            await m_FileCache.ClearAsync();
            await m_FilesCache.ClearAsync();
        }

        public async Task MovePathAsync(Guid id, Guid parentId, string name, MoveMode mode, CancellationToken cancelationToken)
        {
            await m_Inner.MovePathAsync(id, parentId, name, mode, cancelationToken);
            // A move changes the entry, its old path and both folders' listings, so the caches are
            // cleared once the move succeeds.
            await m_FileCache.ClearAsync();
            await m_FilesCache.ClearAsync();
        }

        /// <summary>
        /// If no token is passed, the operation cannot be cancelled.
        /// </summary>
        public async Task<SGPathFile> CreateFolderAsync(FolderMetadata metadata, CancellationToken cancelationToken = new CancellationToken())
        {
            // Creation is forwarded uncached; it changes the parent's listing.
            var folder = await m_Inner.CreateFolderAsync(metadata, cancelationToken);
            // The single-entry cache is left as is, so entries already cached stay valid.
            await m_FilesCache.ClearAsync();
            return folder;
        }

        public async Task<IEnumerable<SGFile>> GetFolderContent(Guid id, CancellationToken cancelationToken)
        {
            // Listings use the same id-string key scheme as GetFileAsync.
            return await m_FilesCache.GetAsync(id.ToString(), async () =>
            {
                return await m_Inner.GetFolderContent(id, cancelationToken);
            });
        }

        public async Task<IEnumerable<SGFile>> GetFolderContent(string path, CancellationToken cancelationToken)
        {
            // A listing fetched by path is stored apart from the same folder's listing fetched by
            // id.
            return await m_FilesCache.GetAsync(path, async () =>
            {
                return await m_Inner.GetFolderContent(path, cancelationToken);
            });
        }

        public void Abort()
        {
            // Neither cache is touched, so entries stored before the abort stay in place.
            m_Inner.Abort();
        }
        
    }
}
