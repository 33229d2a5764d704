/*
 * Holds one token container in a field for the life of the instance. Saving replaces it, deleting
 * sets it to null, and getting returns whatever is held, which is null before any save. Each
 * method completes at once and ignores the cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Mellera.Api4.Wrapper.Services.Impl
{
    public class InMemoryTokenStore : ITokenStore
    {
        private ITokenContainer m_TokenContainer;

        public Task DeleteAsync(CancellationToken cancellationToken)
        {
            m_TokenContainer = null;
            return Task.FromResult(0);
        }

        public Task<ITokenContainer> GetAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(m_TokenContainer);
        }

        public Task SaveAsync(ITokenContainer token, CancellationToken cancellationToken)
        {
            m_TokenContainer = token;
            return Task.FromResult(0);
        }
    }
}
