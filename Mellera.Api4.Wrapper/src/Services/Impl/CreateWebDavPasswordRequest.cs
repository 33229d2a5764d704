/*
 * JSON request body with a name and a password, written under the keys "name" and "password".
 */
using System.Text.Json.Serialization;

namespace Mellera.Api4.Wrapper.Services.Impl
{
    internal class CreateWebDavPasswordRequest
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("password")]
        public string Password { get; set; }
    }
}
