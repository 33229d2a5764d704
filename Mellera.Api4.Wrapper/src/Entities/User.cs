using System;
using System.Text.Json.Serialization;

namespace Mellera.Api4.Wrapper.Entities
{
    public class User
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; }
        [JsonPropertyName("username")]
        public string Username { get; set; }
        [JsonPropertyName("email")]
        public string Email { get; set; }
        [JsonPropertyName("flags")]
        public UserFlags Flags { get; set; }
    }
}
