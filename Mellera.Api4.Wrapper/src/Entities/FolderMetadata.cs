/*
 * Describes a folder's metadata as parent id, name, three timestamps, an attributes value and a
 * lock id, each bound to a camelCase JSON key.
 */
using System;
using System.Text.Json.Serialization;

namespace Mellera.Api4.Wrapper.Entities
{
    public class FolderMetadata
    {
        [JsonPropertyName("parentId")]
        public Guid ParentId { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonPropertyName("modified")]
        public DateTime Modified { get; set; }
        [JsonPropertyName("created")]
        public DateTime Created { get; set; }
        [JsonPropertyName("accessed")]
        public DateTime Accessed { get; set; }
        /// <summary>
        /// Starts at 0, so serializing an instance that never set Attributes writes 0.
        /// </summary>
        [JsonPropertyName("attributes")]
        public short Attributes { get; set; } = 0;
        [JsonPropertyName("lockId")]
        public string LockID { get; set; }
    }
}
