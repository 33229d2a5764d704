/*
 * Creates and deletes WebDAV aliases through the v4/webdavpassword endpoints. Creation posts a
 * JSON body holding the name and password and deserializes the WebdavAlias that comes back.
 * Deletion addresses the alias by its id. Both calls report failures through one
 * DefaultExceptionMapper that is created in the constructor and reused.
 */
using Mellera.Api4.Wrapper.Configuration;
using Mellera.Api4.Wrapper.Converters;
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Exceptions.Mappers;
using Mellera.Api4.Wrapper.Exceptions.Mappers.Impl;
using Mellera.Api4.Wrapper.Extensions;
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Mellera.Api4.Wrapper.Services.Impl
{
    public class WebdavAliasService : ServiceBase, IWebdavAliasService
    {
        private readonly IExceptionMapper m_ExceptionMapper;

        public WebdavAliasService(IIdentityService identityService, ITokenStore tokenStore, ServiceOptions options)
            : base(identityService, tokenStore, options)
        {
            m_ExceptionMapper = new DefaultExceptionMapper();
        }

        public Task<WebdavAlias> CreateWebdavAliasAsync(string name, CancellationToken cancellationToken)
        {
            // The overload without a password sends an empty string, not null, in the request.
            return this.CreateWebdavAliasAsync(name, string.Empty, cancellationToken);
        }

        public async Task<WebdavAlias> CreateWebdavAliasAsync(string name, string password, CancellationToken cancellationToken)
        {
            // The request object is serialized to JSON and posted as UTF-8 with the
            // application/json content type.
            var requestObj = new CreateWebDavPasswordRequest
            {
                Name = name,
                Password = password
            };

            var requestJson = await JsonConvertHelper.SerializeObjectAsync(requestObj, cancellationToken);

            var content = new StringContent(requestJson, Encoding.UTF8, "application/json");

            var response = await PostAsync("v4/webdavpassword/alias", content, cancellationToken);
            response.EnsureSuccess(m_ExceptionMapper);
            return await JsonConvertHelper.DeserializeObjectAsync<WebdavAlias>(await response.Content.ReadAsStringAsync(), cancellationToken);
        }

        public async Task DeleteWebdavAliasAsync(Guid id, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The id is written into the path in the Guid's default hyphenated form. No response
            // body is read, so success is judged by the status alone.
            var response = await DeleteAsync($"v4/webdavpassword/{id}", cancellationToken);
            response.EnsureSuccess(m_ExceptionMapper);
        }
    }
}
