using System;
using System.Text.Json.Serialization;

namespace Mellera.Api4.Wrapper.Entities
{
    public class WebdavAlias
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonPropertyName("password")]
        public string Password { get; set; }
    }
}
