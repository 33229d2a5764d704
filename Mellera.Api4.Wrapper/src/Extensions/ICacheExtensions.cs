/*
 * Read-through cache helper. It looks the key up and, on a miss, calls the caller's factory and
 * stores a non-null result.
 */
using log4net;
using Mellera.Api4.Wrapper.Services;
using System;
using System.Threading.Tasks;

namespace Mellera.Api4.Wrapper.Extensions
{
    public static class ICacheExtensions
    {
        /// <summary>
        /// A static class has no instance to ask for its type, so the logger's type is taken from
        /// the current method through reflection.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Get item from cache based on an key, and if nothing was found, let caller get item and put in cache
        /// </summary>
        public static async Task<T> GetAsync<T>(this ICache<T> cache, string key, Func<Task<T>> get) where T : class
        {
            if (cache == null)
            {
                throw new ArgumentNullException(nameof(cache));
            }

            if (get == null)
            {
                throw new ArgumentNullException(nameof(get));
            }

            // A null key skips both the cache and the factory and returns null. The get delegate
            // is then never invoked.
            if (key == null)
            {
                return null;
            }

            var cacheItem = await cache.GetAsync(key);

            if (cacheItem == null)
            {
                if (Logger.IsDebugEnabled) Logger.Debug("Cache miss: " + key);
                cacheItem = await get();

                // Null results are not stored, so the next call for the same key runs the factory
                // again.
                if (cacheItem != null)
                {
                    await cache.SetAsync(key, cacheItem);
                }
            }
            else
            {
                if (Logger.IsDebugEnabled) Logger.Debug("Cache hit: " + key);
            }

            return cacheItem;
        }
    }
}
