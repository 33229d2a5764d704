/*
 * Contract for listing the directories and, separately, the files of one folder given by its Guid;
 * both calls return a Root entity.
 */
using Mellera.Api4.Wrapper.Entities;
using System.Threading;
using System.Threading.Tasks;

namespace Mellera.Api4.Wrapper.Services
{
    public interface IInternalClientService : IServiceBase
    {
        Task<Root> GetDirectoryListAsync(System.Guid folderId, CancellationToken cancellationToken = default);
        Task<Root> GetFileListAsync(System.Guid folderId, CancellationToken cancellationToken = default);
    }
}
