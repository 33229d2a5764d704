/*
 * Models a directory listing in which a Root holds flat collections of directory and file entries
 * linked by id: each ResourceDir names its parent through ParentId and each ResourceFile its
 * directory through DirectoryId. Both entry kinds inherit name, timestamps and attribute from
 * Resource, and every key on the wire is a single letter or a short code.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Mellera.Api4.Wrapper.Entities
{
    public class Root
    {
        /// <summary>
        /// Empty lists keep Dirs and Files non-null when the JSON lacks those keys; a present key
        /// replaces them.
        /// </summary>
        public Root()
        {
            Dirs = new List<ResourceDir>();
            Files = new List<ResourceFile>();
        }

        [JsonPropertyName("Dirs")]
        public IEnumerable<ResourceDir> Dirs { get; set; }

        [JsonPropertyName("Files")]
        public IEnumerable<ResourceFile> Files { get; set; }
    }

    public class ResourceDir : Resource
    {
        [JsonPropertyName("I")]
        public Guid Id { get; set; }

        [JsonPropertyName("P")]
        public Guid ParentId { get; set; }

        /// <summary>
        /// A Guid holds 128 bits, the size of an MD5 digest, so the value must arrive in Guid text
        /// form to parse.
        /// </summary>
        [JsonPropertyName("MD5")]
        public Guid Md5 { get; set; }
    }

    public class ResourceFile : Resource
    {
        [JsonPropertyName("I")]
        public Guid Id { get; set; }

        [JsonPropertyName("D")]
        public Guid DirectoryId { get; set; }

        [JsonPropertyName("S")]
        public long Size { get; set; }
    }

    public class Resource
    {
        [JsonPropertyName("N")]
        public string Name { get; set; }

        [JsonPropertyName("C")]
        public DateTime Created { get; set; }

        [JsonPropertyName("L")]
        public DateTime Accessed { get; set; }

        [JsonPropertyName("M")]
        public DateTime Modified { get; set; }

        [JsonPropertyName("A")]
        public short Attribute { get; set; }
    }
}
