/*
 * Models a backup policy as a tree of classes that System.Text.Json fills from PascalCase keys:
 * BackupPolicy holds a blacklist, optional default backup sets, schedule and automatic-delete
 * settings, and two speed limits. Every long, bool and day-list property here is read through the
 * custom converter named on it rather than the serializer's default handling, so the wire form of
 * those values is set by those converter classes. The Files and Dirs name lists used by the
 * blacklist are the same types the sync policy's blacklist uses.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Mellera.Api4.Wrapper.Converters;

namespace Mellera.Api4.Wrapper.Entities
{
    public class BackupPolicy
    {
        /// <summary>
        /// Backup blacklist definitions for all blacklist-types
        /// </summary>
        [JsonPropertyName("Blacklist")]
        public BackupBlacklist Blacklist { get; set; }

        /// <summary>
        /// Any standard backupsets that all users should use. Optional
        /// </summary>
        [JsonPropertyName("DefaultBackupSet")]
        public IEnumerable<DefaultBackupSet> DefaultBackupSet { get; set; }

        /// <summary>
        /// Backup schedule settings
        /// </summary>
        [JsonPropertyName("BackupSchedule")]
        public BackupSchedule BackupSchedule { get; set; }
        /// <summary>
        /// Delete automatically old files
        /// </summary>
        [JsonPropertyName("AutomaticDelete")]
        public AutomaticDelete AutomaticDelete { get; set; }

        /// <summary>
        /// Maximum limit for upload speed in bytes
        /// </summary>
        [JsonPropertyName("MaxUploadSpeed")]
        [JsonConverter(typeof(LongConverter))]
        public long MaxUploadSpeed { get; set; }

        /// <summary>
        /// Maximum limit for restore speed in bytes
        /// </summary>
        [JsonPropertyName("MaxDownloadSpeed")]
        [JsonConverter(typeof(LongConverter))]
        public long MaxDownloadSpeed { get; set; }
    }

    public class AbsolutePaths
    {
        [JsonPropertyName("@type")]
        [JsonConverter(typeof(PlatformTypeConverter))]
        public PlatformType Type { get; set; }

        [JsonPropertyName("AbsolutePath")]
        public IEnumerable<string> AbsolutePath { get; set; }
    }

    public class DefaultBackupSet
    {
        [JsonPropertyName("@type")]
        [JsonConverter(typeof(PlatformTypeConverter))]
        public PlatformType Type { get; set; }

        [JsonPropertyName("BackupSetItem")]
        public IEnumerable<string> BackupSetItem { get; set; }
    }

    public class BackupSchedule
    {
        [JsonPropertyName("RealTimeBackupAvailible")]
        [JsonConverter(typeof(BoolConverter))]
        public bool RealTimeBackupAvailible { get; set; }
    }

    /// <summary>
    /// Combines the shared Files and Dirs name lists with per-platform absolute paths and a size
    /// limit; each of the four bool flags takes its value through BoolConverter.
    /// </summary>
    public class BackupBlacklist
    {
        [JsonPropertyName("Files")]
        public Files Files { get; set; }

        [JsonPropertyName("Dirs")]
        public Dirs Dirs { get; set; }

        [JsonPropertyName("AbsolutePaths")]
        public IEnumerable<AbsolutePaths> AbsolutePaths { get; set; }

        /// <summary>
        /// Read through LongConverter like the policy's speed limits; a missing key leaves 0.
        /// </summary>
        [JsonPropertyName("MaxFileSize")]
        [JsonConverter(typeof(LongConverter))]
        public long MaxFileSize { get; set; }

        [JsonPropertyName("Hidden")]
        [JsonConverter(typeof(BoolConverter))]
        public bool Hidden { get; set; }

        [JsonPropertyName("Network")]
        [JsonConverter(typeof(BoolConverter))]
        public bool Network { get; set; }

        [JsonPropertyName("External")]
        [JsonConverter(typeof(BoolConverter))]
        public bool External { get; set; }

        [JsonPropertyName("System")]
        [JsonConverter(typeof(BoolConverter))]
        public bool System { get; set; }
    }

    public class AvailibleSettings
    {
        /// <summary>
        /// Day values are collected through IntListConverter; the property stays null if the key is
        /// absent.
        /// </summary>
        [JsonPropertyName("Days")]
        [JsonConverter(typeof(IntListConverter))]
        public IEnumerable<int> Days { get; set; }
    }

    /// <summary>
    /// Pairs a default on/off value with whether the user may change it, plus the available day
    /// settings.
    /// </summary>
    public class AutomaticDelete
    {
        [JsonPropertyName("IsEnabledDefaultValue")]
        [JsonConverter(typeof(BoolConverter))]
        public bool IsEnabledDefaultValue { get; set; }

        [JsonPropertyName("UserCanChange")]
        [JsonConverter(typeof(BoolConverter))]
        public bool UserCanChange { get; set; }

        [JsonPropertyName("AvailibleSettings")]
        public AvailibleSettings AvailibleSettings { get; set; }
    }
}
