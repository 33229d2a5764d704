/*
 * Wraps the v4 files endpoints: reading item metadata by id or path, creating folders, deleting
 * items or versions, moving items, and listing a folder's contents. Each method sends one request
 * through the ServiceBase helpers and checks the response with EnsureSuccess before reading the
 * body. Failures are mapped to exceptions by a FilesExceptionMapper. JSON bodies are deserialized
 * into SGPathFile or FolderContents entities, with the caller's cancellation token passed to the
 * helper.
 */
using Mellera.Api4.Wrapper.Configuration;
using Mellera.Api4.Wrapper.Converters;
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Exceptions.Mappers.Impl;
using Mellera.Api4.Wrapper.Exceptions.Mappers;
using Mellera.Api4.Wrapper.Extensions;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Mellera.Api4.Wrapper.Services.Impl
{
    public class FilesService : ServiceBase, IFilesService
    {
        /// <summary>
        /// Built once in the constructor with a DefaultExceptionMapper as its inner mapper, and
        /// shared by every call except MovePathAsync.
        /// </summary>
        private readonly IExceptionMapper m_ExceptionMapper;

        public FilesService(IIdentityService identityService, ITokenStore tokenStore, ServiceOptions options)
            : base(identityService, tokenStore, options)
        {
            m_ExceptionMapper = new FilesExceptionMapper(new DefaultExceptionMapper());
        }

        /// <summary>
        /// A non-success status throws through the mapper before the body is read, so only a
        /// successful response is deserialized.
        /// </summary>
        public async Task<SGPathFile> GetFileAsync(Guid id, CancellationToken cancellationToken)
        {
            var response = await GetAsync($"v4/files/{id}", cancellationToken);
            response.EnsureSuccess(m_ExceptionMapper);

            // The body is read fully as a string first; only the deserialization receives the
            // cancellation token.
            return await JsonConvertHelper.DeserializeObjectAsync<SGPathFile>(await response.Content.ReadAsStringAsync(), cancellationToken);
        }

        /// <summary>
        /// Addresses the item by path in the query string instead of by id.
        /// </summary>
        public async Task<SGPathFile> GetFileAsync(string path, CancellationToken cancellationToken)
        {
            // The path is made URL-safe before it goes into the query string.
            var response = await GetAsync($"v4/files?path={path.MakeUrlSafe()}", cancellationToken);
            response.EnsureSuccess(m_ExceptionMapper);

            return await JsonConvertHelper.DeserializeObjectAsync<SGPathFile>(await response.Content.ReadAsStringAsync(), cancellationToken);
        }

        /// <summary>
        /// The metadata is posted as JSON to the files collection, and the response body is read
        /// back as the new folder's SGPathFile.
        /// </summary>
        public async Task<SGPathFile> CreateFolderAsync(FolderMetadata metadata, CancellationToken cancellationToken)
        {
            var body = await JsonConvertHelper.SerializeObjectAsync(metadata, cancellationToken);

            var content = new StringContent(body, Encoding.UTF8, "application/json");
            var response = await PostAsync("v4/files", content, cancellationToken);
            response.EnsureSuccess(m_ExceptionMapper);

            return await JsonConvertHelper.DeserializeObjectAsync<SGPathFile>(await response.Content.ReadAsStringAsync(), cancellationToken);
        }

        public async Task DeletePathAsync(Guid id, CancellationToken cancellationToken)
        {
            // Delegates with version 0.
            await DeletePathAsync(id, 0, cancellationToken);
        }

        /// <summary>
        /// Version 0 deletes the whole item; another version deletes only that version.
        /// </summary>
        public async Task DeletePathAsync(Guid id, int version, CancellationToken cancellationToken)
        {
            // For example, version 3 targets v4/files/{id}?version=3, while version 0 sends the
            // bare item URL with no query.
            var response = await DeleteAsync(version == 0 ? $"v4/files/{id}" : $"v4/files/{id}?version={version}", cancellationToken);
            response.EnsureSuccess(m_ExceptionMapper);
        }

        /// <summary>
        /// Only success is checked; no body is read, so the caller gets no updated metadata.
        /// </summary>
        public async Task MovePathAsync(Guid id, Guid parentId, string name, MoveMode mode, CancellationToken cancellationToken)
        {
            // The body carries the destination parent id, the new name and the move mode.
            var body = new MovePathRequest
            {
                ParentId = parentId,
                Name = name,
                Mode = mode
            };

            var content = new StringContent(await JsonConvertHelper.SerializeObjectAsync(body, cancellationToken), Encoding.UTF8, "application/json");
            
            var response = await PostAsync($"v4/files/{id}/move", content, cancellationToken);
            // Uses a new FilesExceptionMapper without the default inner mapper, unlike the shared
            // m_ExceptionMapper.
            response.EnsureSuccess(new FilesExceptionMapper());
        }

        /// <summary>
        /// Lists a folder addressed by id with a single GET request, including hidden items but not
        /// the parent entry.
        /// </summary>
        public async Task<IEnumerable<SGFile>> GetFolderContent(Guid id, CancellationToken cancellationToken)
        {
            // Sort by the entity property name, so a rename of SGFile.Name changes the sort key
            // sent.
            var sortExpression = $"{nameof(SGFile.Name)}";
            var pageIndex = 0;
            // Only the first page of up to 5000 items is fetched; entries past that are not
            // returned.
            var pageSize = 5000;

            // Enum and bool values format as their names, e.g. filter=All and includeHidden=True.
            var response = await GetAsync($"v4/files/{id}/contents?pageIndex={pageIndex}&pageSize={pageSize}&sortExpression={sortExpression}&filter={FileFilter.All}&includeHidden={true}&includeParent={false}", cancellationToken);
            response.EnsureSuccess(m_ExceptionMapper);

            var content = await response.Content.ReadAsStringAsync();
            // The response wraps the listing in a FolderContents object, and only its FileItems
            // are handed back.
            var folderContents = await JsonConvertHelper.DeserializeObjectAsync<FolderContents>(content, cancellationToken);

            // Returns null when the body deserializes to null.
            return folderContents?.FileItems;
        }

        /// <summary>
        /// Path-addressed counterpart of the id overload, with the same page size, sort key and
        /// filter.
        /// </summary>
        public async Task<IEnumerable<SGFile>> GetFolderContent(string path, CancellationToken cancellationToken)
        {
            var sortExpression = $"{nameof(SGFile.Name)}";
            var pageIndex = 0;
            var pageSize = 5000;

            // Same listing query as the id overload, addressed by a URL-safe path instead.
            var response = await GetAsync($"v4/files/contents?path={path.MakeUrlSafe()}&pageIndex={pageIndex}&pageSize={pageSize}&sortExpression={sortExpression}&filter={FileFilter.All}&includeHidden={true}&includeParent={false}", cancellationToken);
            response.EnsureSuccess(m_ExceptionMapper);

            var content = await response.Content.ReadAsStringAsync();
            var folderContents = await JsonConvertHelper.DeserializeObjectAsync<FolderContents>(content, cancellationToken);

            // As in the id overload, a body that deserializes to null yields null rather than an
            // empty sequence.
            return folderContents?.FileItems;
        }
    }
}
