/*
 * Request body for client registration; System.Text.Json writes the properties as lowercase "id"
 * and "name".
 */
using System;
using System.Text.Json.Serialization;

namespace Mellera.Api4.Wrapper.Services.Impl
{
    internal class RegisterClientRequest
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }
    }
}
