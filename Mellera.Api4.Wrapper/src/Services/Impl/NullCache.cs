using System.Threading.Tasks;

namespace Mellera.Api4.Wrapper.Services.Impl;

/// <summary>
/// Empty cache implementation.
/// </summary>
/// <typeparam name="T">Type which will be cached.</typeparam>
public class NullCache<T> : ICache<T> where T : class
{
    /// <summary>
    /// Clear cache.
    /// </summary>
    public Task ClearAsync()
    {
        // An already completed task, so awaiting it finishes at once with nothing to clear.
        return Task.FromResult(0);
    }

    /// <summary>
    /// Get item.
    /// </summary>
    /// <param name="key">Key which identifies the item.</param>
    public Task<T> GetAsync(string key)
    {
        // T is a reference type, so default(T) is null and every lookup reports a miss.
        return Task.FromResult<T>(default(T));
    }

    /// <summary>
    /// Remove an item from cache.
    /// </summary>
    /// <param name="key">Key which identifies the item.</param>
    public Task RemoveAsync(string key)
    {
        return Task.FromResult(0);
    }

    /// <summary>
    /// Set item in cache.
    /// </summary>
    /// <param name="key">Key which identifies the item.</param>
    /// <param name="item">Item which should be stored in cache.</param>
    public Task SetAsync(string key, T item)
    {
        // The item is discarded, so a later GetAsync with the same key still returns null.
        return Task.FromResult(0);
    }
}
