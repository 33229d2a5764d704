/*
 * Creates, reads, updates and deletes file shares through the v4/fileshares endpoints. Each call
 * goes through a ServiceBase HTTP helper and then EnsureSuccess with a file-shares exception
 * mapper built once in the constructor. Calls that return a share read the body as a string and
 * deserialize it to SGFileShare with the caller's cancellation token. Request objects are
 * serialized to JSON and sent as UTF-8 application/json.
 */
using Mellera.Api4.Wrapper.Configuration;
using Mellera.Api4.Wrapper.Converters;
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Exceptions.Mappers.Impl;
using Mellera.Api4.Wrapper.Exceptions.Mappers;
using Mellera.Api4.Wrapper.Extensions;
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Mellera.Api4.Wrapper.Services.Impl
{
    public class FileSharesService : ServiceBase, IFileShareService
    {
        private readonly IExceptionMapper m_ExceptionMapper;

        public FileSharesService(IIdentityService identityService, ITokenStore tokenStore, ServiceOptions options)
            : base(identityService, tokenStore, options)
        {
            // The file-shares mapper is given a DefaultExceptionMapper, and the same instance
            // serves every call.
            m_ExceptionMapper = new FileSharesExceptionMapper(new DefaultExceptionMapper());
        }

        public async Task<SGFileShare> CreateShareAsync(CreateShareRequest request, CancellationToken cancellationToken)
        {
            var json = await JsonConvertHelper.SerializeObjectAsync(request, cancellationToken);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            
            var response = await PostAsync("v4/fileshares", content, cancellationToken);
            response.EnsureSuccess(m_ExceptionMapper);

            return await JsonConvertHelper.DeserializeObjectAsync<SGFileShare>(await response.Content.ReadAsStringAsync(), cancellationToken);
        }

        public async Task<SGFileShare> CreateShareByIdAsync(Guid fileId, CancellationToken cancellationToken)
        {
            // The file id travels in the path, so the body is empty but still carries the JSON
            // content type.
            var content = new StringContent(string.Empty, Encoding.UTF8, "application/json");

            var response = await PostAsync($"v4/fileshares/fileid/{fileId}", content, cancellationToken);
            response.EnsureSuccess(m_ExceptionMapper);

            return await JsonConvertHelper.DeserializeObjectAsync<SGFileShare>(await response.Content.ReadAsStringAsync(), cancellationToken);
        }

        public async Task DeleteShareAsync(Guid id, CancellationToken cancellationToken)
        {
            // Delete has no reply body to read, so only the status is checked.
            var response = await DeleteAsync($"v4/fileshares/{id}", cancellationToken);
            response.EnsureSuccess(m_ExceptionMapper);
        }

        public async Task<SGFileShare> GetShareAsync(Guid id, CancellationToken cancellationToken)
        {
            var response = await GetAsync($"v4/fileshares/{id}", cancellationToken);
            response.EnsureSuccess(m_ExceptionMapper);

            return await JsonConvertHelper.DeserializeObjectAsync<SGFileShare>(await response.Content.ReadAsStringAsync(), cancellationToken);
        }

        public async Task<SGFileShare> UpdateShareAsync(Guid id, UpdateShareRequest request, CancellationToken cancellationToken)
        {
            var content = new StringContent(await JsonConvertHelper.SerializeObjectAsync(request, cancellationToken), Encoding.UTF8, "application/json");
          
            // Updates use PUT to the share's own URL with the changes in the body, and the reply
            // body is read as the updated share.
            var response = await PutAsync($"v4/fileshares/{id}", content, cancellationToken);
            response.EnsureSuccess(m_ExceptionMapper);

            return await JsonConvertHelper.DeserializeObjectAsync<SGFileShare>(await response.Content.ReadAsStringAsync(), cancellationToken);
        }
    }
}
