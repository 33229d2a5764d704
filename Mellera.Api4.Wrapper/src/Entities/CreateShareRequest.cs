using System;
using System.Text.Json.Serialization;

namespace Mellera.Api4.Wrapper.Entities
{
    /// <summary>
    /// FileId must name a folder, not a file, even though the property is called FileId.
    /// </summary>
    public class CreateShareRequest : ShareRequest
    {
        /// <summary>
        /// Must be the Id of an actual folder
        /// </summary>
        [JsonPropertyName("fileId")]
        public Guid FileId { get; set; }
    }
}
