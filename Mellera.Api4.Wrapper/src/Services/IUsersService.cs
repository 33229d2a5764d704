/*
 * Contract with one query, GetMeAsync, returning a User entity, beside the inherited Abort.
 */
using Mellera.Api4.Wrapper.Entities;
using System.Threading;
using System.Threading.Tasks;

namespace Mellera.Api4.Wrapper.Services
{
    public interface IUsersService : IServiceBase
    {
        Task<User> GetMeAsync(CancellationToken cancellationToken = default);
    }
}
