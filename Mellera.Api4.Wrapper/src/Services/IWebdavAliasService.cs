/*
 * Contract for creating WebDAV aliases by name, with an overload that also takes a password, and
 * for deleting an alias by its Guid.
 */
using Mellera.Api4.Wrapper.Entities;
using System.Threading;
using System.Threading.Tasks;

namespace Mellera.Api4.Wrapper.Services
{
    public interface IWebdavAliasService : IServiceBase
    {
        Task<WebdavAlias> CreateWebdavAliasAsync(string name, CancellationToken cancellationToken = default);
        Task<WebdavAlias> CreateWebdavAliasAsync(string name, string password, CancellationToken cancellationToken = default);
        Task DeleteWebdavAliasAsync(System.Guid id, CancellationToken cancellationToken = default);
    }
}
