/*
 * Extends SGFile with the path string read from the "path" key.
 */
using System.Text.Json.Serialization;

namespace Mellera.Api4.Wrapper.Entities
{
    public class SGPathFile : SGFile
    {
        [JsonPropertyName("path")]
        public string Path { get; set; }
    }
}
