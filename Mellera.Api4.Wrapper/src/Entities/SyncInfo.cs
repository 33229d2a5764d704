/*
 * Collects sync settings for an account: space and account ids, two capability flags and a
 * notification URL, each read from its camelCase key.
 */
using System;
using System.Text.Json.Serialization;

namespace Mellera.Api4.Wrapper.Entities
{
    public class SyncInfo
    {
        [JsonPropertyName("spaceId")]
        public Guid SpaceId { get; set; }
        [JsonPropertyName("accountId")]
        public Guid AccountId { get; set; }
        [JsonPropertyName("hasCommon")]
		public bool HasCommon { get; set; }
		[JsonPropertyName("hasTeamSync")]
		public bool HasTeamSync { get; set; }
        [JsonPropertyName("syncNotificationUrl")]
        public string SyncNotificationUrl { get; set; }
	}
}
