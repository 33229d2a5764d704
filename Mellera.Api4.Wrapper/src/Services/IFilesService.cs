/*
 * Async file-tree operations: fetch a file, list a folder's content, create a folder from
 * metadata, delete an item or one version of it, and move it under a new parent with a new name.
 * Fetches and listings have Guid and path overloads, while deletes and moves take only Guids.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Mellera.Api4.Wrapper.Entities;

namespace Mellera.Api4.Wrapper.Services
{
    public interface IFilesService : IServiceBase
    {
		Task<SGPathFile> GetFileAsync(Guid id, CancellationToken cancellationToken = default);
		Task<SGPathFile> GetFileAsync(string path, CancellationToken cancellationToken = default);
		Task DeletePathAsync(Guid id, CancellationToken cancellationToken = default);
		Task DeletePathAsync(Guid id, int version, CancellationToken cancellationToken = default);
		Task MovePathAsync(Guid id, Guid parentId, string name, MoveMode mode = MoveMode.None, CancellationToken cancellationToken = default);
		Task<SGPathFile> CreateFolderAsync(FolderMetadata metadata, CancellationToken cancellationToken = default);
		Task<IEnumerable<SGFile>> GetFolderContent(Guid id, CancellationToken cancellationToken = default);
		Task<IEnumerable<SGFile>> GetFolderContent(string path, CancellationToken cancellationToken = default);
	}
}
