/*
 * Contract for two upload paths: a one-shot multipart upload of a stream with its metadata, and a
 * resumable upload. The resumable path starts with StartResumableAsync, whose returned Uri the
 * chunk, status and abort calls then take.
 */
using Mellera.Api4.Wrapper.Entities;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Mellera.Api4.Wrapper.Services
{
    public interface IUploadService : IServiceBase
    {
        Task<long> GetResumableStatusAsync(System.Uri uploadUri, CancellationToken cancellationToken = default);
        Task<FileMetadata> MultipartUploadAsync(System.IO.Stream stream, FileMetadata metadata, CancellationToken cancellationToken = default);
        Task<Uri> StartResumableAsync(FileMetadata metadata, CancellationToken cancellationToken = default);
        /// <summary>
        /// offset places the buffer's bytes within the whole upload of totalSize bytes.
        /// </summary>
        Task<UploadResult> UploadChunkAsync(System.Uri uploadUri, System.IO.Stream buffer, long offset, long totalSize, CancellationToken cancellationToken = default);
        Task AbortResumableAsync(System.Uri uploadUri, CancellationToken cancellationToken = default);
    }
}
