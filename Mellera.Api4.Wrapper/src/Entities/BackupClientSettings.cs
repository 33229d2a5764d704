using System.Text.Json.Serialization;

namespace Mellera.Api4.Wrapper.Entities
{
    /// <summary>
    /// These are public fields, not properties. System.Text.Json ignores fields unless field
    /// support is turned on, so these values may not round-trip.
    /// </summary>
    public class BackupClientSettings
    {
        /// <summary>
        /// Indicates if email alerts are enabled for client.
        /// </summary>
        [JsonPropertyName("alertsEnabled")]
        public bool AlertsEnabled;
        /// <summary>
        /// Indicates if the client is generating and sending backup reports.
        /// </summary>
        [JsonPropertyName("reportsEnabled")]
        public bool ReportsEnabled;
    }
}
