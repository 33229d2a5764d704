/*
 * Typed in-memory cache over System.Runtime.Caching.MemoryCache. Each entry is kept for a fixed
 * time counted from when it was last set: five minutes, unless another positive duration is given.
 * All four async methods finish synchronously and return completed tasks.
 */
using System;
using System.Runtime.Caching;
using System.Threading.Tasks;

namespace Mellera.Api4.Wrapper.Services.Impl
{
    public class DefaultCache<T> : ICache<T> where T : class
    {
        private readonly MemoryCache cache;
        private readonly TimeSpan duration;

        public DefaultCache() : this(TimeSpan.FromMinutes(5.0))
        {
        }

        public DefaultCache(TimeSpan duration)
        {
            if (duration <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException("duration", "Duration must be greater than zero");

            // Each instance creates its own MemoryCache, so two caches do not share entries even
            // though both use the name "cache".
            cache = new MemoryCache("cache");
            this.duration = duration;
        }
        public Task<T> GetAsync(string key)
        {
            // A missing or expired key gives a null result.
            return Task.FromResult<T>((T)cache.Get(key));
        }

        public Task SetAsync(string key, T item)
        {
            DateTimeOffset absoluteExpiration = DateTimeOffset.UtcNow.Add(duration);
            cache.Set(key, item, absoluteExpiration);

            return Task.FromResult(0);
        }

        public Task RemoveAsync(string key)
        {
            cache.Remove(key);

            return Task.FromResult(0);
        }

        public Task ClearAsync()
        {
            // Trim does not promise to evict every entry, so each one is removed.
            foreach (var item in cache)
            {
                cache.Remove(item.Key);
            }

            return Task.FromResult(0);
        }
    }
}
