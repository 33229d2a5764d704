using System;
using System.Text.Json.Serialization;

namespace Mellera.Api4.Wrapper.Services.Impl
{
    /// <summary>
    /// Body of a move: the new parent and name, and what to do when the name is taken.
    /// </summary>
    internal class MovePathRequest
    {
        [JsonPropertyName("parentId")]
        public Guid ParentId { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("mode")]
        public MoveMode Mode { get; set; }
    }
}
