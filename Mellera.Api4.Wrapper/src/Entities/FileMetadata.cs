/*
 * Holds a file's JSON metadata: ids, size, timestamps, attributes, flags and lock id. FileName and
 * EncodedFileName share one backing field, so "fileName" goes out URL-encoded and comes back
 * stored unchanged.
 */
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
        /// <summary>
        /// Left out of JSON so the name is written only once, under "fileName" through
        /// EncodedFileName.
        /// </summary>
        [JsonIgnore]
        public string FileName
        {
            get
            {
                return _FileName;
            }
            set
            {
                _FileName = value;
            }
        }
        /// <summary>
        /// The name as the upload sends it, URL-encoded ("a b.txt" goes as "a+b.txt"); a reply's
        /// name is kept as the service returns it.
        /// </summary>
        [JsonPropertyName("fileName")]
        public string EncodedFileName
        {
            // Encoding runs on every read, so a name stored from a reply as "a+b.txt" is written
            // back as "a%2Bb.txt".
            get { return WebUtility.UrlEncode(_FileName); }
            set { _FileName = value; }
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
        /// <summary>
        /// Attributes and Flags start at 0, so an object whose values were never set writes 0 for
        /// both.
        /// </summary>
        [JsonPropertyName("attributes")]
        public short Attributes { get; set; } = 0;
        [JsonPropertyName("flags")] 
        public short Flags { get; set; } = 0;
        [JsonPropertyName("lockId")]
        public string LockID { get; set; }
    }
}
