/*
 * Reads four settings resources with GET requests under v4/settings. Each response is checked by
 * EnsureSuccess with the default exception mapper, then the JSON body is deserialized into the
 * matching entity. Requests, tokens and base addresses are handled by ServiceBase.
 */
using Mellera.Api4.Wrapper.Configuration;
using Mellera.Api4.Wrapper.Converters;
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Extensions;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Mellera.Api4.Wrapper.Services.Impl
{
    public class SettingsService : ServiceBase, ISettingsService
    {
        public SettingsService(IIdentityService identityService, ITokenStore tokenStore, ServiceOptions options)
            : base(identityService, tokenStore, options)
        {
        }

        public async Task<IEnumerable<RootFolder>> GetRootFoldersAsync(CancellationToken cancellationToken)
        {
            var response = await GetAsync("v4/settings/rootfolders", cancellationToken);
            // Checking the status before reading the body turns an error response into an
            // ApiException rather than an attempt to deserialize an error body.
            response.EnsureSuccess();
            // The body is read in full as a string first. The cancellation token is passed only to
            // the deserialization step.
            return await JsonConvertHelper.DeserializeObjectAsync<IEnumerable<RootFolder>>(await response.Content.ReadAsStringAsync(), cancellationToken);
        }

        public async Task<WebUrls> GetWebUrlsAsync(CancellationToken cancellationToken)
        {
            var response = await GetAsync("v4/settings/weburls", cancellationToken);
            response.EnsureSuccess();
            // Same check-then-deserialize pattern as above, for the web URLs.
            return await JsonConvertHelper.DeserializeObjectAsync<WebUrls>(await response.Content.ReadAsStringAsync(), cancellationToken);
        }

        public async Task<UserStorage> GetStorageAsync(CancellationToken cancellationToken)
        {
            var response = await GetAsync("v4/settings/storage", cancellationToken);
            response.EnsureSuccess();
            // Same pattern again, for the user's storage figures.
            return await JsonConvertHelper.DeserializeObjectAsync<UserStorage>(await response.Content.ReadAsStringAsync(), cancellationToken);
        }

        public async Task<Subscription> GetSubscriptionAsync(CancellationToken cancellationToken)
        {
            var response = await GetAsync("v4/settings/subscription", cancellationToken);
            response.EnsureSuccess();
            // Same pattern again, for the subscription.
            return await JsonConvertHelper.DeserializeObjectAsync<Subscription>(await response.Content.ReadAsStringAsync(), cancellationToken);
        }
    }
}
