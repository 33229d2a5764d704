/*
 * Describes one file share as the service returns it: identity and ownership, access counters and
 * times, the share URL and optional password, recipients and message, and flags for upload and
 * media behaviour. Each property binds to the camelCase key on its attribute.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Mellera.Api4.Wrapper.Entities
{
    public class SGFileShare
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; }

        [JsonPropertyName("created")]
        public DateTime Created { get; set; }

        /// <summary>
        /// An int here, unlike the DateTime LastAccessed, so the JSON value under "accessed" must
        /// be a number.
        /// </summary>
        [JsonPropertyName("accessed")]
        public int Accessed { get; set; }

        [JsonPropertyName("lastAccessed")]
        public DateTime LastAccessed { get; set; }

        [JsonPropertyName("ownerId")]
        public Guid OwnerId { get; set; }

        [JsonPropertyName("url")]
        public string Url { get; set; }

        [JsonPropertyName("password")]
        public string Password { get; set; }
        
        [JsonPropertyName("sentToEmails")]
        public IEnumerable<string> SentToEmails { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; }

        [JsonPropertyName("accessLimit")]
        public int AccessLimit { get; set; }

        /// <summary>
        /// Stays at DateTime's default when the key is absent, just as AccessLimit stays 0.
        /// </summary>
        [JsonPropertyName("accessUntil")]
        public DateTime AccessUntil { get; set; }

        [JsonPropertyName("allowUpload")]
        public bool AllowUpload { get; set; }

        /// <summary>
        /// Emails to notify if someone uploads to the share
        /// </summary>
        [JsonPropertyName("uploadNotificationEmails")]
        public IEnumerable<string> UploadNotificationEmails { get; set; }

        [JsonPropertyName("uploadHideContents")]
        public bool UploadHideContents { get; set; }

        /// <summary>
        /// If a media-share; allow users to download original photos if there are any.
        /// </summary>
        [JsonPropertyName("mediaAllowDownload")]
        public bool MediaAllowDownload { get; set; }

        [JsonPropertyName("allowComments")]
        public bool AllowComments { get; set; }
    }
}
