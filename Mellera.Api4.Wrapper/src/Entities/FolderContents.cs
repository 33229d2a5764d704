/*
 * Carries one folder listing: the parent entry, its root path, a total row count and the file
 * entries, read from the "files" key into FileItems.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Mellera.Api4.Wrapper.Entities
{
    public class FolderContents
    {
        [JsonPropertyName("parent")]
        public SGFile Parent { get; set; }
        [JsonPropertyName("rootPath")]
        public string RootPath { get; set; }
        [JsonPropertyName("totalRowCount")]
        public int TotalRowCount { get; set; }
        [JsonPropertyName("files")]
        public IEnumerable<SGFile> FileItems { get; set; }
    }
}
