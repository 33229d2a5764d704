/*
 * Async share management: create a share from a request or directly from a file Guid, and update,
 * fetch or delete one by its Guid. Create, update and get return the resulting SGFileShare.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Mellera.Api4.Wrapper.Entities;

namespace Mellera.Api4.Wrapper.Services
{
    public interface IFileShareService : IServiceBase
    {
		Task<SGFileShare> CreateShareAsync(CreateShareRequest request, CancellationToken cancellationToken = default);
		Task<SGFileShare> CreateShareByIdAsync(Guid fileId, CancellationToken cancellationToken = default);
		Task<SGFileShare> UpdateShareAsync(Guid id, UpdateShareRequest request, CancellationToken cancellationToken = default);		
		Task DeleteShareAsync(Guid id, CancellationToken cancellationToken = default);
		Task<SGFileShare> GetShareAsync(Guid id, CancellationToken cancellationToken = default);
	}
}
