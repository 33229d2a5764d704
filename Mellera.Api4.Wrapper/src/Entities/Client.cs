using System;
using System.Text.Json.Serialization;

namespace Mellera.Api4.Wrapper.Entities
{
    /// <summary>
    /// A registered sync client (one computer).
    /// </summary>
    public class Client
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; }
    }
}
