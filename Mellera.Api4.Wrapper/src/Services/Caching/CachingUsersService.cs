/*
 * Decorator around another IUsersService that caches the current user's record under the fixed key
 * "user" and forwards Abort.
 */
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Extensions;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Mellera.Api4.Wrapper.Services.Caching
{
    public class CachingUsersService : IUsersService
    {
        private readonly IUsersService m_Inner;
        private readonly ICache<User> m_Cache;

        /// <summary>
        /// The parameter named accountService is the inner IUsersService that this class wraps.
        /// </summary>
        public CachingUsersService(IUsersService accountService, ICache<User> cache)
        {
            if (accountService == null)
            {
                throw new ArgumentNullException(nameof(accountService));
            }

            if (cache == null)
            {
                throw new ArgumentNullException(nameof(cache));
            }

            this.m_Inner = accountService;
            this.m_Cache = cache;
        }

        public async Task<User> GetMeAsync(CancellationToken cancellationToken)
        {
            // The constant key means one cache instance holds one user. Sharing it between
            // different logins would return the first cached user to both.
            return await this.m_Cache.GetAsync("user", async () =>
            {
                return await this.m_Inner.GetMeAsync(cancellationToken);
            });
        }

        public void Abort()
        {
            m_Inner.Abort();
        }
    }
}
