/*
 * Persistence contract for a token container, with save, read-back and delete; none of the calls
 * takes a key to choose among tokens.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Mellera.Api4.Wrapper.Services
{
    public interface ITokenStore
    {
        Task SaveAsync(ITokenContainer token, CancellationToken cancellationToken = default);
        Task<ITokenContainer> GetAsync(CancellationToken cancellationToken = default);
        Task DeleteAsync(CancellationToken cancellationToken = default);
    }
}
