/*
 * Fetches the signed-in user from v4/users/me. It checks the status with the default mapper and
 * deserializes the body into a User.
 */
using Mellera.Api4.Wrapper.Configuration;
using Mellera.Api4.Wrapper.Converters;
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Extensions;
using System.Threading;
using System.Threading.Tasks;

namespace Mellera.Api4.Wrapper.Services.Impl
{
    public class UsersService : ServiceBase, IUsersService
    {
        public UsersService(IIdentityService identityService, ITokenStore tokenStore, ServiceOptions options)
            : base(identityService, tokenStore, options)
        {
        }

        public async Task<User> GetMeAsync(CancellationToken cancellationToken)
        {
            var response = await GetAsync("v4/users/me", cancellationToken);
            // A failure status throws here, before any attempt to parse the body.
            response.EnsureSuccess();
            return await JsonConvertHelper.DeserializeObjectAsync<User>(await response.Content.ReadAsStringAsync(), cancellationToken);
        }
    }
}
