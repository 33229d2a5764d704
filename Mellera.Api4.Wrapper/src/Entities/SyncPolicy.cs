using System.Collections.Generic;
using System.Text.Json.Serialization;
using Mellera.Api4.Wrapper.Converters;
using Mellera.Api4.Wrapper;

namespace Mellera.Api4.Wrapper.Entities
{
    public class SyncPolicy
    {
        /// <summary>
        /// Sync blacklist definitions for all blacklist-types
        /// </summary>
        [JsonPropertyName("BlackList")]
        public SyncBlackList BlackList { get; set; }

        /// <summary>
        /// Default limit for upload bandwidth used in sync. Will be set on Client creation. End user can override limit.
        /// </summary>
        [JsonPropertyName("DefaultUploadLimit")]
        public long DefaultUploadLimit { get; set; }

        /// <summary>
        /// Maximum upload speed limit
        /// </summary>
        [JsonPropertyName("MaxUploadLimit")]
        [JsonConverter(typeof(LongConverter))]
        public long MaxUploadLimit { get; set; }

        /// <summary>
        /// Maximum file size for sync
        /// </summary>
        [JsonPropertyName("MaxUploadFileSize")]
        [JsonConverter(typeof(LongConverter))]
        public long MaxUploadFileSize { get; set; }
    }

    public class SyncBlackList
    {
        [JsonPropertyName("Files")]
        public Files Files { get; set; }

        [JsonPropertyName("Dirs")]
        public Dirs Dirs { get; set; }
    }

    public class Files
    {
        [JsonPropertyName("File")]
        public IEnumerable<string> File { get; set; }
    }

    public class Dirs
    {
        [JsonPropertyName("Dir")]
        public IEnumerable<string> Dir { get; set; }
    }
}
