/*
 * Wraps the backup-client endpoints under v4/backup. Each method makes one HTTP call through the
 * ServiceBase helpers and checks the response with EnsureSuccess. Calls that return data then read
 * the body as a string and deserialize it into an entity. Request bodies are serialized to JSON
 * and sent as UTF-8 application/json. Error responses from the client endpoints go through one
 * exception mapper built in the constructor. The queue-size and policy calls check the status
 * without it.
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
    public class BackupClientsService : ServiceBase, IBackupClientsService
    {
        private readonly IExceptionMapper m_ClientExceptionMapper;

        public BackupClientsService(IIdentityService identityService, ITokenStore tokenStore, ServiceOptions options)
            : base(identityService, tokenStore, options)
        {
            // The backup-clients mapper wraps a DefaultExceptionMapper passed to its constructor,
            // and this one instance is shared by every call that takes a mapper.
            m_ClientExceptionMapper = new BackupClientsExceptionMapper(new DefaultExceptionMapper());
        }

        public async Task DeleteClientAsync(Guid id, CancellationToken cancellationToken)
        {
            var response = await DeleteAsync($"v4/backup/clients/{id}", cancellationToken);
            response.EnsureSuccess(m_ClientExceptionMapper);
        }

        public async Task<BackupClients> GetClientsAsync(CancellationToken cancellationToken)
        {
            var response = await GetAsync("v4/backup/clients", cancellationToken);
            response.EnsureSuccess(m_ClientExceptionMapper);

            var content = await response.Content.ReadAsStringAsync();
            // Deserialization runs through Task.Run and gets no cancellation token, so cancelling
            // after the body has been read does not stop it.
            return await Task.Run(() => JsonConvertHelper.DeserializeObjectAsync<BackupClients>(content));
        }

        public async Task<BackupClient> GetClientAsync(Guid id, CancellationToken cancellationToken)
        {
            var response = await GetAsync($"v4/backup/clients/{id}", cancellationToken);
            response.EnsureSuccess(m_ClientExceptionMapper);

            var content = await response.Content.ReadAsStringAsync();
            return await Task.Run(() => JsonConvertHelper.DeserializeObjectAsync<BackupClient>(content));
        }

        public async Task SetQueueSizeAsync(Guid id, long queuesize, CancellationToken cancellationToken)
        {
            // The long becomes its decimal text before serialization, so the body carries a JSON
            // string such as "42" for 42, not a bare number.
            var json = await JsonConvertHelper.SerializeObjectAsync(queuesize.ToString(), cancellationToken);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await PostAsync($"v4/backup/clients/{id}/queuesize", content, cancellationToken);
            response.EnsureSuccess();
        }

        public async Task<BackupClient> RegisterClientAsync(Guid id, string name, CancellationToken cancellationToken)
        {
            var request = new RegisterClientRequest
            {
                Id = id,
                Name = name
            };
            // Both the caller's id and name are sent, and the reply body is read back as the
            // registered client.
            var jsonRequest = await JsonConvertHelper.SerializeObjectAsync(request, cancellationToken);

            var content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");
            var response = await PostAsync("v4/backup/clients", content, cancellationToken);
            response.EnsureSuccess(m_ClientExceptionMapper);

            var result = await response.Content.ReadAsStringAsync();
            return await Task.Run(() => JsonConvertHelper.DeserializeObjectAsync<BackupClient>(result));
        }

        public async Task<BackupPolicy> GetPolicyAsync(CancellationToken cancellationToken)
        {
            var response = await GetAsync("v4/backup/policy", cancellationToken);
            response.EnsureSuccess();

            var content = await response.Content.ReadAsStringAsync();
            // Unlike the client reads, this deserialization is awaited directly and is given the
            // cancellation token.
            return await JsonConvertHelper.DeserializeObjectAsync<BackupPolicy>(content, cancellationToken);
        }
    }
}
