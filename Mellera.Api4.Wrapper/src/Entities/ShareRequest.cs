using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Mellera.Api4.Wrapper.Entities
{
    public class ShareRequest
    {
        /// <summary>
        /// -1 means no limit.
        /// </summary>
        [JsonPropertyName("accessLimit")]
        public int AccessLimit { get; set; }

        /// <summary>
        /// DateTime.MinValue means no deadline.
        /// </summary>
        [JsonPropertyName("accessUntil")]
        public DateTime AccessUntil { get; set; }

        [JsonPropertyName("allowUpload")]
        public bool AllowUpload { get; set; }

        [JsonPropertyName("mediaAllowDownload")]
        public bool MediaAllowDownload { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; }

        [JsonPropertyName("authMethod")]
        public ShareAuthMethod AuthMethod { get; set; }

        [JsonPropertyName("password")]
        public string Password { get; set; }

        [JsonPropertyName("sentToEmails")]
        public IEnumerable<string> SentToEmails { get; set; }

        [JsonPropertyName("uploadHideContents")]
        public bool UploadHideContents { get; set; }

        [JsonPropertyName("uploadNotificationEmails")]
        public IEnumerable<string> UploadNotificationEmails { get; set; }
    }
}
