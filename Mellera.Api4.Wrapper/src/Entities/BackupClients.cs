/*
 * Holds a collection of backup clients together with two license counts, each property filled by
 * System.Text.Json from the camelCase key on its attribute.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Mellera.Api4.Wrapper.Entities
{
    public class BackupClients
    {
        [JsonPropertyName("clients")]
        public IEnumerable<BackupClient> Clients { get; set; }

        [JsonPropertyName("numberOfLicenses")]
        public int NumberOfLicenses { get; set; }

        [JsonPropertyName("availableLicenses")]
        public int AvailableLicenses { get; set; }
    }
}
