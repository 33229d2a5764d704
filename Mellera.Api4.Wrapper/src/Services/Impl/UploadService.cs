/*
 * Uploads files either in one multipart POST or through a resumable session. In a session,
 * StartResumableAsync posts the metadata and returns the session URI from the Location header.
 * UploadChunkAsync then PUTs byte ranges to that URI, GetResumableStatusAsync asks how far the
 * server has got, and AbortResumableAsync deletes the session. A 204 reply means the upload is
 * still incomplete, and the next offset is read from its Range header. Failures go through an
 * UploadExceptionMapper that falls back to the default mapper.
 */
using Mellera.Api4.Wrapper.Configuration;
using Mellera.Api4.Wrapper.Converters;
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Exceptions.Mappers;
using Mellera.Api4.Wrapper.Exceptions.Mappers.Impl;
using Mellera.Api4.Wrapper.Extensions;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Mellera.Api4.Wrapper.Services.Impl
{
    public class UploadService : ServiceBase, IUploadService
    {
        private readonly IExceptionMapper m_ExceptionMapper;

        public UploadService(IIdentityService identityService, ITokenStore tokenStore, ServiceOptions options)
            : base(identityService, tokenStore, options)
        {
            // Upload-specific statuses are mapped first. Anything else is passed to the default
            // mapper.
            m_ExceptionMapper = new UploadExceptionMapper(new DefaultExceptionMapper());
        }

        public async Task<long> GetResumableStatusAsync(Uri uploadUri, CancellationToken cancellationToken)
        {
            var content = new StringContent(string.Empty);
            // A Content-Range with neither byte range nor total length, "bytes */*", makes this a
            // status query rather than a data chunk.
            content.Headers.TryAddWithoutValidation("Content-Range", "bytes */*");
            // The status query is posted to the session URI returned by StartResumableAsync, not
            // to a path relative to the base address.
            var response = await PostAsync(uploadUri.AbsoluteUri, content, cancellationToken);
            response.EnsureSuccess(HttpStatusCode.NoContent, m_ExceptionMapper);
            // The reply must carry a Range header. The returned number is the offset at which to
            // send the next chunk.
            return ParseResumeIncomplete(response.Headers);
        }

        public async Task<FileMetadata> MultipartUploadAsync(Stream stream, FileMetadata metadata, CancellationToken cancellationToken)
        {
            var metadataContent = await JsonConvertHelper.SerializeObjectAsync(metadata, cancellationToken);
            var streamContent = new StreamContent(stream);
            // The part's content type is derived from the file name through MimeMapper.
            streamContent.Headers.ContentType = new MediaTypeHeaderValue(MimeMapper.GetMime(metadata.FileName));
            var form = new MultipartFormDataContent();
            // The form has two parts: "metadata" holds the JSON-serialized FileMetadata, and
            // "file" holds the stream under metadata.EncodedFileName.
            form.Add(new StringContent(metadataContent, Encoding.UTF8, "application/json"), "metadata");
            form.Add(streamContent, "file", metadata.EncodedFileName);

            var response = await PostAsync("v4/upload", form, cancellationToken);
            // On success, the response body is the server's FileMetadata for the stored file.
            response.EnsureSuccess(m_ExceptionMapper);
            return await JsonConvertHelper.DeserializeObjectAsync<FileMetadata>(await response.Content.ReadAsStringAsync(), cancellationToken);
        }

        public async Task<Uri> StartResumableAsync(FileMetadata metadata, CancellationToken cancellationToken)
        {
            var metadataContent = await JsonConvertHelper.SerializeObjectAsync(metadata, cancellationToken);
            var content = new StringContent(metadataContent, Encoding.UTF8, "application/json");
            // The lock id from the metadata goes in a request header, next to the JSON body.
            content.Headers.Add("X-Lock-Id", metadata.LockID);
            var response = await PostAsync("v4/upload/resumable", content, cancellationToken);
            response.EnsureSuccess(m_ExceptionMapper);

            // This is the session URI that every later chunk, status query and abort uses. It is
            // null if the server sends no Location header.
            return response.Headers.Location;
        }

        public async Task<UploadResult> UploadChunkAsync(Uri uploadUri, Stream buffer, long offset, long totalLength, CancellationToken cancellationToken)
        {
            var content = new StreamContent(buffer);

            if (buffer.Length == 0)
            {
                content.Headers.ContentRange = new ContentRangeHeaderValue(0);
            }
            else
            {
                // The range is inclusive. For example, offset 0 with a 1000-byte buffer and
                // totalLength 5000 gives "bytes 0-999/5000".
                content.Headers.ContentRange = new ContentRangeHeaderValue(offset, offset + buffer.Length - 1, totalLength);
            }

            content.Headers.ContentLength = buffer.Length;

            var response = await PutAsync(uploadUri.AbsoluteUri, content, cancellationToken);
            response.EnsureSuccess(m_ExceptionMapper);

            var result = new UploadResult();

            // 204 means the upload is not yet complete, so progress comes from the Range header.
            // Any other success status carries the final metadata, and progress equals its
            // FileSize.
            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                result.Metadata = null;
                result.Progress = await Task.FromResult(ParseResumeIncomplete(response.Headers));
            } else
            {
                var metadata = await JsonConvertHelper.DeserializeObjectAsync<FileMetadata>(await response.Content.ReadAsStringAsync(), cancellationToken);
                result.Metadata = metadata;
                result.Progress = metadata.FileSize;
            }

            return result;
        }

        public async Task AbortResumableAsync(Uri uploadUri, CancellationToken cancellationToken)
        {
            var response = await DeleteAsync(uploadUri.AbsoluteUri, cancellationToken);
            response.EnsureSuccess(m_ExceptionMapper);
        }

        /// <summary>
        /// Turns the Range header into the next byte offset. A value "0-999" splits at '-' to give
        /// 999, so the method returns 1000. A prefix such as "bytes=0-999" yields the same result.
        /// "*" means no bytes are stored and returns 0. GetValues throws InvalidOperationException
        /// when the header is missing, and long.Parse throws FormatException when the text after
        /// the first '-' is not a number.
        /// </summary>
        private static long ParseResumeIncomplete(HttpResponseHeaders headers)
        {
            var range = headers.GetValues("Range").First();
            if (range == "*") return 0;
            var start = long.Parse(range.Split('-')[1]);
            return start + 1;
        }
    }
}
