/*
 * Fetches folder contents for a client from v4/client/dirlist and v4/client/filelist, keyed by
 * folder id. Both methods send a GET through ServiceBase and call EnsureSuccess with no exception
 * mapper. They then read the body as a string and deserialize it into a Root with the caller's
 * cancellation token.
 */
using Mellera.Api4.Wrapper.Configuration;
using Mellera.Api4.Wrapper.Converters;
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Extensions;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Mellera.Api4.Wrapper.Services.Impl
{
    public class InternalClientService : ServiceBase, IInternalClientService
    {
        public InternalClientService(IIdentityService identityService, ITokenStore tokenStore, ServiceOptions options)
            : base(identityService, tokenStore, options)
        {
        }

        public async Task<Root> GetDirectoryListAsync(Guid folderId, CancellationToken cancellationToken)
        {
            var response = await GetAsync($"v4/client/dirlist/{folderId}", cancellationToken);
            response.EnsureSuccess();

            return await JsonConvertHelper.DeserializeObjectAsync<Root>(await response.Content.ReadAsStringAsync(), cancellationToken);
        }

        public async Task<Root> GetFileListAsync(Guid folderId, CancellationToken cancellationToken)
        {
            // The response has the same shape as the directory list, a Root, and only the endpoint
            // differs.
            var response = await GetAsync($"v4/client/filelist/{folderId}", cancellationToken);
            response.EnsureSuccess();

            return await JsonConvertHelper.DeserializeObjectAsync<Root>(await response.Content.ReadAsStringAsync(), cancellationToken);
        }
    }
}
