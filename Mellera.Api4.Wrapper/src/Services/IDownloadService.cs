/*
 * Downloads a file by Guid as a stream, in three forms: without a version, with a chosen version,
 * or as a byte range of a version given by offset and length.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Mellera.Api4.Wrapper.Services
{
    public interface IDownloadService : IServiceBase
    {
		Task<Stream> GetFileAsync(Guid id, CancellationToken cancellationToken = default);
		Task<Stream> GetFileAsync(Guid id, int version, CancellationToken cancellationToken = default);
		Task<Stream> GetFileAsync(Guid id, int version, long offset, int length, CancellationToken cancellationToken = default);
	}
}
