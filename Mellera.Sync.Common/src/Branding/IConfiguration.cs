/*
 * A read-only set of branding and installation values: names, folder names, URLs, Guid
 * identifiers, language flags and two colours. Every member is a getter only, so implementers
 * supply fixed values.
 */
using System;

namespace Mellera.Sync.Common.Branding
{
    public interface IConfiguration
    {
        string Branding { get; }
        String Hostname { get; }
        string UpdateManifestUrl { get; }
        Guid ClientSecret { get; }
        string CompanyName { get; }
        string ProductName { get; }
        string FullProductName { get; }
        string CopyrightHolder { get; }
        String Website { get; }
        string StorageServiceName { get; }
        Guid BundleUpgradeCode { get; }
        Guid SyncUpgradeCode { get; }
        string QuestionaryUrl { get; }
        string ShutdownPort { get; }
        string AutostartKey { get; }
        /// <summary>
        /// One boolean per two-letter suffix, each read on its own.
        /// </summary>
        bool InstallLanEn { get; }
        bool InstallLanSv { get; }
        bool InstallLanRu { get; }
        bool InstallLanLv { get; }
        bool InstallLanNb { get; }
        bool InstallLanSr { get; }
        bool InstallLanDa { get; }
        bool InstallLanFi { get; }
        Guid ExplorerSetupUpgadeCode { get; }
        Guid HomeCLSID { get; }
        Guid CommonCLSID { get; }
        string DefaultSyncFolderLocation { get; }
        string ProgramFolderCompanyName { get; }
        string ProgramFolderName { get; }
        string DataFolderCompanyName { get; }
        string DataFolderName { get; }
        string ProgramMenuFolderName { get; }
        string HomeSyncFolderNameOnDisk { get; }
        string TeamSyncFolderNameOnDisk { get; }
        string ExternalCommunicationUrl { get; }
        /// <summary>
        /// A list of language entries kept separately from the per-suffix booleans above.
        /// </summary>
        string[] Languages { get; }
        /// <summary>
        /// These are WPF colour values, so implementers depend on the System.Windows.Media types.
        /// </summary>
        System.Windows.Media.Color LogoBackgroundColor { get; }
        System.Windows.Media.Color LineColor { get; }
    }
}
