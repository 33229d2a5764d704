/*
 * Record of one update with a version, a from version, a to version and an update URL, each set
 * once by the constructor and read-only afterwards.
 */
using System;

namespace Mellera.Sync.UI.Models
{
    public class UpdateVersion
    {
        public UpdateVersion(Version version, Version fromVersion, Version toVersion, string updateUrl)
        {
            this.FromVersion = fromVersion;
            this.ToVersion = toVersion;
            this.Version = version;
            this.UpdateUrl = updateUrl;
        }

        public Version FromVersion { get; private set; }
        public Version ToVersion { get; private set; }
        public Version Version { get; private set; }
        public string UpdateUrl { get; private set; }
    }
}
