/*
 * Async store of reference-type items keyed by string, with get, set, remove and clear.
 */
using System.Runtime.Caching;
using System.Threading.Tasks;

namespace Mellera.Api4.Wrapper.Services
{
	public interface ICache<T> where T : class
	{
		Task ClearAsync();
		Task<T> GetAsync(string key);
		Task RemoveAsync(string key);
		Task SetAsync(string key, T item);
	}
}
