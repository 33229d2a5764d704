using System;
using System.Net;
using System.Text.Json.Serialization;

namespace Mellera.Api4.Wrapper.Entities
{
    public class FileMetadata
    {
        private string _FileName;

        [JsonPropertyName("id")]
        public Guid Id { get; set; }
        [JsonPropertyName("fileName")]
        public string FileName
        {
            get
            {
                return _FileName;
            }
            // Every assigned name is URL-encoded, including names coming from JSON, so "a b.txt"
            // is stored and returned as "a+b.txt". Assigning an already encoded name encodes it
            // again.
            set
            {
                _FileName = WebUtility.UrlEncode(value);
            }
        }
        [JsonPropertyName("parentId")]
        public Guid ParentId { get; set; }
        [JsonPropertyName("fileSize")]
        public long FileSize { get; set; }
        [JsonPropertyName("modified")]
        public DateTime Modified { get; set; }
        [JsonPropertyName("created")]
        public DateTime Created { get; set; }
        [JsonPropertyName("accessed")]
        public DateTime Accessed { get; set; }
        [JsonPropertyName("attributes")]
        public short Attributes { get; set; } = 0;
        /// <summary>
        /// Flags has only a getter, so deserialisation never sets it and it always stays 0.
        /// </summary>
        [JsonPropertyName("flags")] 
        public short Flags { get; } = 0;
        [JsonPropertyName("lockId")]
        public string LockID { get; set; }
    }
}
