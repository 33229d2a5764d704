using System.Text.Json.Serialization;

namespace Mellera.Api4.Wrapper.Entities
{
    public class WebUrls
    {
        [JsonPropertyName("accountUrl")]
        public string AccountUrl { get; set; }
        [JsonPropertyName("filesUrl")]
        public string FilesUrl { get; set; }
        [JsonPropertyName("supportUrl")]
        public string SupportUrl { get; set; }
        [JsonPropertyName("syncManagementUrl")]
        public string SyncManagementUrl { get; set; }
    }
}
