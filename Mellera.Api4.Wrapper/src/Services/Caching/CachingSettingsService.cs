/*
 * Decorator around another ISettingsService. It caches each of its four reads (root folders,
 * storage, subscription, web URLs) in its own ICache under a fixed key. On a miss, the inner
 * service is called and a non-null result is stored. Nothing here evicts an entry, so values stay
 * as stored for as long as the caches keep them. Abort is forwarded.
 */
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Extensions;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Mellera.Api4.Wrapper.Services.Caching
{
    public class CachingSettingsService : ISettingsService
    {
        private readonly ISettingsService m_Inner;
        /// <summary>
        /// The whole root-folder list is cached as one entry. The ISettingsServiceExtensions
        /// helpers filter that list by type on each call.
        /// </summary>
        private readonly ICache<IEnumerable<RootFolder>> m_RootFoldersCache;
        private readonly ICache<UserStorage> m_UserStorageCache;
        private readonly ICache<Subscription> m_SubscriptionCache;
        private readonly ICache<WebUrls> m_WebUrlsCache;

        /// <summary>
        /// All five dependencies are required. They are checked in parameter order, and the first
        /// null one is named in the ArgumentNullException.
        /// </summary>
        public CachingSettingsService(ISettingsService internalSettingsService, ICache<IEnumerable<RootFolder>> rootFolderCache, ICache<UserStorage> userStorageCache,
                                        ICache<Subscription> subscriptionCache, ICache<WebUrls> webUrlsCache)
        {
            if (internalSettingsService == null)
            {
                throw new ArgumentNullException(nameof(internalSettingsService));
            }

            if (rootFolderCache == null)
            {
                throw new ArgumentNullException(nameof(rootFolderCache));
            }

            if (userStorageCache == null)
            {
                throw new ArgumentNullException(nameof(userStorageCache));
            }

            if (subscriptionCache == null)
            {
                throw new ArgumentNullException(nameof(subscriptionCache));
            }

            if (webUrlsCache == null)
            {
                throw new ArgumentNullException(nameof(webUrlsCache));
            }

            this.m_Inner = internalSettingsService;
            this.m_RootFoldersCache = rootFolderCache;
            this.m_UserStorageCache = userStorageCache;
            this.m_SubscriptionCache = subscriptionCache;
            this.m_WebUrlsCache = webUrlsCache;
        }

        public async Task<IEnumerable<RootFolder>> GetRootFoldersAsync(CancellationToken cancellationToken)
        {
            // On a hit, the stored list is returned without calling the inner service, so the
            // cancellation token goes unused.
            return await this.m_RootFoldersCache.GetAsync("rootFolders", async () =>
            {
                return await this.m_Inner.GetRootFoldersAsync(cancellationToken);
            });
        }

        public async Task<UserStorage> GetStorageAsync(CancellationToken cancellationToken)
        {
            // Storage figures are read from the cache once stored, so they can lag behind the
            // server until the cache drops the entry.
            return await this.m_UserStorageCache.GetAsync("userStorage", async () =>
            {
                return await this.m_Inner.GetStorageAsync(cancellationToken);
            });
        }

        public async Task<Subscription> GetSubscriptionAsync(CancellationToken cancellationToken)
        {
            // Uses the same miss-then-store path as above, with its own cache and key.
            return await this.m_SubscriptionCache.GetAsync("subscription", async () =>
            {
                return await this.m_Inner.GetSubscriptionAsync(cancellationToken);
            });
        }

        public async Task<WebUrls> GetWebUrlsAsync(CancellationToken cancellationToken)
        {
            // A null result from the inner service is not stored, so each later call asks the
            // inner service again.
            return await this.m_WebUrlsCache.GetAsync("webUrls", async () =>
            {
                return await this.m_Inner.GetWebUrlsAsync(cancellationToken);
            });
        }

        public void Abort()
        {
            this.m_Inner.Abort();
        }
    }
}
