/*
 * Holds a subscription's trial flag and expiry time, bound to the isTrial and expires keys.
 */
using System;
using System.Text.Json.Serialization;

namespace Mellera.Api4.Wrapper.Entities
{
    public class Subscription
    {
        [JsonPropertyName("isTrial")]
        public bool IsTrial { get; set; }

        [JsonPropertyName("expires")]
        public DateTime Expires { get; set; }
    }
}
