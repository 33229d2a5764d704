/*
 * Extends SGFile with a path value, read from and written to JSON as "path".
 */
using System.Text.Json.Serialization;

namespace Mellera.Api4.Wrapper.Entities
{
    public class PathFile : SGFile
    {
        [JsonPropertyName("path")]
        public string Path { get; set; }
    }
}
