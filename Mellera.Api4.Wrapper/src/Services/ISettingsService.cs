/*
 * Contract for account settings queries: web URLs, the root folders, user storage and the
 * subscription. Each call takes only an optional cancellation token, and the contract implies no
 * order among them.
 */
using Mellera.Api4.Wrapper.Entities;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Mellera.Api4.Wrapper.Services
{
    public interface ISettingsService : IServiceBase
    {
        Task<WebUrls> GetWebUrlsAsync(CancellationToken cancellationToken = default);
        Task<IEnumerable<RootFolder>> GetRootFoldersAsync(CancellationToken cancellationToken = default);
        Task<UserStorage> GetStorageAsync(CancellationToken cancellationToken = default);
        Task<Subscription> GetSubscriptionAsync(CancellationToken cancellationToken = default);
    }
}
