using System;
using Newtonsoft.Json;

namespace Mellera.Api4.Wrapper.Services.Impl
{
    /// <summary>
    /// Body sent when a client registers; the service reads the JSON names "id" and "name".
    /// </summary>
    internal class RegisterClientRequest
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
