using System.Threading;
using System.Threading.Tasks;
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Services;

namespace Mellera.Sync.Common.Helpers
{
    /// <summary>
    /// Outermost IUsersService: remembers the signed-in user's name each time the account is
    /// read, so the login dialog and the account settings can show it.
    /// </summary>
    public class UsersServiceWrapper : IUsersService
    {
        private readonly IUsersService m_UsersService;

        public UsersServiceWrapper(IUsersService usersService)
        {
            m_UsersService = usersService;
        }

        public async Task<User> GetMeAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            var user = await m_UsersService.GetMeAsync(cancellationToken);
            ApplicationHelper.SetUsername(user.Username);
            return user;
        }

        public void Abort()
        {
            m_UsersService.Abort();
        }
    }
}
