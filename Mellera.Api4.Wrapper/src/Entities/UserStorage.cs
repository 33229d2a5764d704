using System.Text.Json.Serialization;

namespace Mellera.Api4.Wrapper.Entities
{
    /// <summary>
    /// Storage of the account in bytes.
    /// </summary>
    public class UserStorage
    {
        [JsonPropertyName("used")]
        public long Used { get; set; }
        [JsonPropertyName("free")]
        public long Free { get; set; }
        [JsonPropertyName("total")]
        public long Total { get; set; }
    }
}
