/*
 * Carries one root folder as read from JSON: its id, name, server path and folder type.
 */
using System;
using System.Text.Json.Serialization;

namespace Mellera.Api4.Wrapper.Entities
{
    /// <summary>
    /// A plain data holder with no logic; each property maps to one camel-case JSON key.
    /// </summary>
    public class RootFolder
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; }
        /// <summary>
        /// Server path of the root, with forward slashes.
        /// </summary>
        [JsonPropertyName("path")]
        public string Path { get; set; }
        [JsonPropertyName("rootFolderType")]
        public RootFolderType RootFolderType { get; set; }
    }
}
