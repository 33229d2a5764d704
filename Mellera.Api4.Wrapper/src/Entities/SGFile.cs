using System;
using System.Text.Json.Serialization;

namespace Mellera.Api4.Wrapper.Entities
{
    public class SGFile
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; }
        [JsonPropertyName("parentId")]
        public Guid ParentId { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonPropertyName("size")]
        public long Size { get; set; }
        [JsonPropertyName("md5")]
        public Guid? Md5 { get; set; }
        [JsonPropertyName("modified")]
        public DateTime Modified { get; set; }
        [JsonPropertyName("created")]
        public DateTime Created { get; set; }
        [JsonPropertyName("accessed")]
        public DateTime Accessed { get; set; }
        [JsonPropertyName("attributes")]
        public short Attributes { get; set; }
        [JsonPropertyName("flags")]
        public SGFileFlags Flags { get; set; }
    }
}
