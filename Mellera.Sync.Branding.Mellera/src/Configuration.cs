/*
 * Supplies one fixed set of branding values through the IConfiguration interface: display names,
 * folder names, service endpoints, installer and COM identifiers, enabled languages and colors.
 * Each property returns a constant built on read, with no shared state, so callers can read them
 * in any order; the Guid, array and Color properties create a new value on every get.
 */
using Mellera.Sync.Common;
using Mellera.Sync.Common.Branding;
using System;

namespace Mellera.Sync.Branding.Mellera
{
	public class Configuration : IConfiguration
	{
		
		public String Branding
		{
			get { return "Mellera"; }
		}

		public String Hostname
		{
			get { return "https://ws1.mellera.example/identity/core/"; }
		}

		public String UpdateManifestUrl
		{
			get { return "https://secure1.mellera.example/Public/Sync/Mellera/Update/Version.xml"; }
		}


		public Guid ClientSecret
		{
			get { return new Guid("00000000-0000-0000-0000-000000000000"); }
		}


		public String CompanyName
		{
			get { return "Mellera"; }
		}


		public String ProductName
		{
			get { return "Sync"; }
		}


		public String FullProductName
		{
			get { return "Mellera Sync"; }
		}


		public String CopyrightHolder
		{
			get { return "Mellera"; }
		}


		public String Website
		{
			get { return "Mellera.example"; }
		}

		public String StorageServiceName
		{
			get { return "Mellera.example"; }
		}


		public Guid BundleUpgradeCode
		{
			get { return new Guid("57dee61b-29f6-4213-ae00-c80bb8c145ca"); }
		}


		public Guid SyncUpgradeCode
		{
			get { return new Guid("AF12B348-25B2-4BD9-B3F8-06DB41189C14"); }
		}


		/// <summary>
		/// Returns null, so callers get no address from this configuration and must allow for a
		/// missing value.
		/// </summary>
		public String QuestionaryUrl
		{
			get { return null; }
		}


		/// <summary>
		/// The port is returned as a string rather than a number, so a caller that needs an integer
		/// has to parse it.
		/// </summary>
		public String ShutdownPort
		{
			get { return "13000"; }
		}


		public String AutostartKey
		{
			get { return "sgsync"; }
		}

		/// <summary>
		/// Each language flag is fixed; only the English and Swedish flags are true, matching the
		/// two codes returned by Languages.
		/// </summary>
		public Boolean InstallLanEn
		{
			get { return true; }
		}

		public Boolean InstallLanSv
		{
			get { return true; }
		}

		public Boolean InstallLanRu
		{
			get { return false; }
		}

		public Boolean InstallLanLv
		{
			get { return false; }
		}

		public Boolean InstallLanNb
		{
			get { return false; }
		}

		public Boolean InstallLanSr
		{
			get { return false; }
		}

		public Boolean InstallLanDa
		{
			get { return false; }
		}

		public Boolean InstallLanFi
		{
			get { return false; }
		}

		public Boolean InstallLanIt
		{
			get { return false; }
		}

		public Guid ExplorerSetupUpgadeCode
		{
			get { return new Guid("{97D797F6-A1E4-4014-A578-97DBD5435C79}"); }
		}

		public Guid HomeCLSID
		{
			get { return new Guid("{AA80A56C-5E30-4571-B95A-48B87A6EA98A}"); }
		}

		/// <summary>
		/// Differs from HomeCLSID only in its last hex digit, which keeps the two identifiers
		/// distinct.
		/// </summary>
		public Guid CommonCLSID
		{
			get { return new Guid("{AA80A56C-5E30-4571-B95A-48B87A6EA98B}"); }
		}


		/// <summary>
		/// Returns null, so this configuration supplies no default location for the sync folder.
		/// </summary>
		public string DefaultSyncFolderLocation
		{
			get { return null; }
		}


		public String ProgramFolderCompanyName
		{
			get { return "Mellera"; }
		}

		public String ProgramFolderName
		{
			get { return "Sync"; }
		}

		public String DataFolderCompanyName
		{
			get { return "Mellera"; }
		}

		public String DataFolderName
		{
			get { return "Sync"; }
		}

		public String ProgramMenuFolderName
		{
			get { return "Mellera"; }
		}

		public String HomeSyncFolderNameOnDisk
		{
			get { return "Mellera"; }
		}

		public String TeamSyncFolderNameOnDisk
		{
			get { return "Mellera Common files"; }
		}


		/// <summary>
		/// The endpoint is on the loopback interface, so it can be reached only from the local
		/// machine.
		/// </summary>
		public String ExternalCommunicationUrl
		{
			get { return "net.tcp://127.0.0.1:13500/mellerasync"; }
		}
	
		/// <summary>
		/// A new array is built on every read, so a caller that changes its entries does not affect
		/// later reads.
		/// </summary>
		public String[] Languages
		{
			get { return new String[] { "en", "sv" }; }
		}


		public System.Windows.Media.Color LogoBackgroundColor
		{
			// ColorConverter.ConvertFromString returns object, so its result is cast to Color; the
			// hex string is parsed again on each read.
			get { return (System.Windows.Media.Color) System.Windows.Media.ColorConverter.ConvertFromString("#ffffff"); }
		}


		public System.Windows.Media.Color LineColor
		{
			get { return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#1791c9"); }
		}
	}
}
