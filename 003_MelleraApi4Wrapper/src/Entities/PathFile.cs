using Newtonsoft.Json;

namespace Mellera.Api4.Wrapper.Entities
{
    /// <summary>
    /// A file entry that also carries its path, read from JSON "path".
    /// </summary>
    public class PathFile : SGFile
    {
        [JsonProperty("path")]
        public string Path { get; set; }
    }
}
