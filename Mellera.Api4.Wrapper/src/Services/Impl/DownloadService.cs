/*
 * Downloads file content from v4/download/files/{id} as a stream. It can fetch the latest version,
 * a given version, or a byte range of a given version. The first two overloads complete once the
 * headers arrive, so the returned stream reads the body from the network instead of a buffered
 * copy. Failures surface as HttpRequestException from EnsureSuccessStatusCode, not through an
 * exception mapper.
 */
using Mellera.Api4.Wrapper.Configuration;
using Mellera.Api4.Wrapper.Converters;
using Mellera.Api4.Wrapper.Entities;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Mellera.Api4.Wrapper.Services.Impl
{
    public class DownloadService : ServiceBase, IDownloadService
    {
        public DownloadService(IIdentityService identityService, ITokenStore tokenStore, ServiceOptions options)
            : base(identityService, tokenStore, options)
        {
        }

        public async Task<Stream> GetFileAsync(Guid id, CancellationToken cancellationToken)
        {
            // The interpolated bool is written as "False", so the query reads stream=False.
            var url = $"v4/download/files/{id}?stream={false}";

            var response = await GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsStreamAsync();
        }

        public async Task<Stream> GetFileAsync(Guid id, int version, CancellationToken cancellationToken)
        {
            var url = $"v4/download/files/{id}?version={version}&stream={false}";

            var response = await GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsStreamAsync();
        }

        public async Task<Stream> GetFileAsync(Guid id, int version, long offset, int length, CancellationToken cancellationToken)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, $"v4/download/files/{id}?version={version}&stream={false}");
            // The range end is inclusive, so offset 100 with length 50 asks for bytes 100 to 149.
            request.Headers.Range = new RangeHeaderValue(offset, offset + length - 1);

            var response = await SendAsync(request, cancellationToken);
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsStreamAsync();
        }
    }
}
