/*
 * Implements IConfiguration with fixed values. Product and folder names, a local net.tcp address,
 * two language codes and two colors are returned directly. The ids, keys, urls and all but one
 * install flag throw NotImplementedException. Nothing is read from disk or configuration, so code
 * that reads only the returning members can run against this object, and any read of a throwing
 * member fails at that point.
 */
using System;
using System.Windows.Media;
using Mellera.Sync.Common.Branding;

namespace Mellera.Sync.Common.Helpers
{
    public class DesignTimeConfiguration : IConfiguration
    {
        /// <summary>
        /// Reading this, or any other member that throws, fails at once, so code given this object
        /// must not touch such members.
        /// </summary>
        public string Branding
        {
            get { throw new NotImplementedException(); }
        }

        public string Hostname
        {
            get { throw new NotImplementedException(); }
        }

        public Guid ClientSecret
        {
            get { throw new NotImplementedException(); }
        }

        public string UpdateManifestUrl
        {
            get { throw new NotImplementedException(); }
        }

        public string CompanyName
        {
            // Fixed names with no lookup; every read returns the same text.
            get { return "MelleraDEV"; }
        }

        public string ProductName
        {
            get { return "SyncClient"; }
        }

        public string FullProductName
        {
            get { return "DEV SyncClient"; }
        }

        public string CopyrightHolder
        {
            get { return "Mellera"; }
        }

        public string Website
        {
            get { return "Public-Stage"; }
        }

        public string StorageServiceName
        {
            get { return "Public-Stage storage"; }
        }

        public Guid BundleUpgradeCode
        {
            get { throw new NotImplementedException(); }
        }

        public Guid SyncUpgradeCode
        {
            get { throw new NotImplementedException(); }
        }

        public string QuestionaryUrl
        {
            get { throw new NotImplementedException(); }
        }

        public string ShutdownPort
        {
            get { throw new NotImplementedException(); }
        }

        public string AutostartKey
        {
            get { throw new NotImplementedException(); }
        }

        public Guid AutoStartGuid
        {
            get { throw new NotImplementedException(); }
        }

        public Guid DesktopShortcutGuid
        {
            get { throw new NotImplementedException(); }
        }

        public Guid ApplicationShortcutGuid
        {
            get { throw new NotImplementedException(); }
        }

        public bool InstallLanEn
        {
            get { throw new NotImplementedException(); }
        }

        public bool InstallLanSv
        {
            get { throw new NotImplementedException(); }
        }

        public bool InstallLanRu
        {
            get { throw new NotImplementedException(); }
        }

        public bool InstallLanLv
        {
            get { throw new NotImplementedException(); }
        }

        public bool InstallLanNb
        {
            get { throw new NotImplementedException(); }
        }

        public bool InstallLanDa
        {
            get { throw new NotImplementedException(); }
        }

        public bool InstallLanFi
        {
            get { throw new NotImplementedException(); }
        }

        public bool InstallLanSr
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// InstallLanIt returns false, whereas every other InstallLan flag throws.
        /// </summary>
        public bool InstallLanIt
        {
            get { return false; }
        }

        public Guid ExplorerSetupUpgadeCode
        {
            get { throw new NotImplementedException(); }
        }

        public Guid HomeCLSID
        {
            get { throw new NotImplementedException(); }
        }

        public Guid CommonCLSID
        {
            get { throw new NotImplementedException(); }
        }

        public string DefaultSyncFolderLocation
        {
            // Returns null rather than a path, so callers must handle a missing default location.
            get { return null; }
        }

        public string ProgramFolderCompanyName
        {
            get { return "Dev"; }
        }

        public string ProgramFolderName
        {
            get { return "SyncClient"; }
        }

        public string DataFolderCompanyName
        {
            get { return "Dev"; }
        }

        public string DataFolderName
        {
            get { return "Sync"; }
        }

        public string ProgramMenuFolderName
        {
            get { return "Dev"; }
        }

        public string HomeSyncFolderNameOnDisk
        {
            get { return "Dev SyncClient My files"; }
        }

        public string TeamSyncFolderNameOnDisk
        {
            get { return "Dev SyncClient Common files"; }
        }

        public string ExternalCommunicationUrl
        {
            // A fixed port on the local machine, reached over net.tcp.
            get { return "net.tcp://localhost:13500/devsyncclient"; }
        }

        public string[] Languages
        {
            // A new array is built on each read, so a caller that changes it affects no later
            // read.
            get { return new[] { "en", "sv" }; }
        }

        public Color LogoBackgroundColor
        {
            // The color is parsed from its hex string anew on each read and unboxed to Color.
            get { return (Color)ColorConverter.ConvertFromString("#ffffff"); }
        }

        public Color LineColor
        {
            get { return (Color)ColorConverter.ConvertFromString("#666666"); }
        }
    }
}
