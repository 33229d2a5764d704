using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Mellera.Api4.Wrapper.Converters
{
    /// <summary>
    /// Reads and writes the entities with System.Text.Json, whose attributes they carry.
    /// </summary>
    public static class JsonConvertHelper
    {
        public static async Task<string> SerializeObjectAsync<T>(T value, CancellationToken cancellationToken = default)
        {
            using (var stream = new MemoryStream())
            {
                await JsonSerializer.SerializeAsync(stream, value, cancellationToken: cancellationToken);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static async Task<T> DeserializeObjectAsync<T>(string json, CancellationToken cancellationToken = default)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return await JsonSerializer.DeserializeAsync<T>(stream, cancellationToken: cancellationToken);
            }
        }
    }
}
