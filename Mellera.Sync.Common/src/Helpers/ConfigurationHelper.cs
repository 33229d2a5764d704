/*
 * Loads a branding configuration object by reflection from a Sync.Branding assembly beside the
 * executing assembly and exposes its values as static properties. The static constructor loads the
 * default branding once into m_Configuration, so every property read goes to that one object. A
 * failure there surfaces on first use of the class as a TypeInitializationException. Hostname and
 * UpdateManifestUrl can be overridden through appSettings keys of the same name; the other values
 * come only from the branding object. GetConfiguration with a branding name builds a separate
 * object and does not replace the shared one.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Windows.Media;
using Mellera.Sync.Common.Branding;

namespace Mellera.Sync.Common.Helpers
{
	public class ConfigurationHelper
    {
		private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static IConfiguration m_Configuration;

	    static ConfigurationHelper()
	    {
            m_Configuration = GetConfiguration();
        }

        /// <summary>
        /// The branding assembly must contain a type named "Mellera.&lt;assembly
        /// name&gt;.Configuration" with a public parameterless constructor; for an assembly named
        /// Sync.Branding.X that is "Mellera.Sync.Branding.X.Configuration".
        /// </summary>
        public static IConfiguration GetConfiguration(string branding = null)
        {
            var brandingAssembly = GetBrandingResourceAssembly(branding);
            // CreateInstance returns null when no type of that name exists, and the as cast gives
            // null when the type exists but does not implement IConfiguration; both cases end in
            // the exception below.
            var configuration = brandingAssembly.CreateInstance(String.Format("Mellera.{0}.Configuration", brandingAssembly.GetName().Name)) as IConfiguration;
            if (configuration == null)
            {
                throw new InvalidCastException(String.Format("Class [{0}] does't implement 'Mellera.Sync.Common.Interfaces.IConfiguration'", brandingAssembly.GetName().Name));
            }
            return configuration;
        }

        public static Assembly GetBrandingResourceAssembly(string branding = null)
        {
            try
            {
                string assemblyName = string.Empty;
                // CodeBase is a file URI, so UriBuilder plus UnescapeDataString turn it into a
                // local path; a directory whose name holds spaces, escaped as %20 in the URI,
                // still resolves.
                var codebase = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                var directoryInfo = new DirectoryInfo(Path.GetDirectoryName(Uri.UnescapeDataString(codebase.Path)));
                var files = directoryInfo.GetFiles("Sync.Branding*.dll");
                if (string.IsNullOrEmpty(branding))
                {
                    // With no branding name, the first matching DLL in the list is used; when none
                    // is found, the index fails and the catch below wraps that error.
                    assemblyName = Path.GetFileNameWithoutExtension(files[0].Name);
                }
                else
                {
                    // The scanned file list is used only when no name is given, so a named
                    // branding is found by normal assembly probing of the built name.
                    assemblyName = String.Format("Sync.Branding.{0}", branding);
                }
                return Assembly.Load(assemblyName);
            }
            catch (Exception exp)
            {
				// The error is logged before being wrapped, so the original exception reaches the
				// log even if the caller discards the wrapper.
				logger.Error(exp);
                throw new Exception("Failed to load branding resource DLL.", exp);
            }
        }

        public static string Branding { get { return m_Configuration.Branding; } }
        /// <summary>
        /// An appSettings Hostname entry wins over the branding value whenever the key is present,
        /// even with an empty value.
        /// </summary>
        public static string Hostname { get { var hostname = m_Configuration.Hostname; if (System.Configuration.ConfigurationManager.AppSettings["Hostname"] != null) { hostname = System.Configuration.ConfigurationManager.AppSettings["Hostname"]; } return hostname; } }
        public static Guid ClientSecret { get { return m_Configuration.ClientSecret; } }
        public static string CompanyName { get { return m_Configuration.CompanyName; } }
        public static string ProductName { get { return m_Configuration.ProductName; } }
        public static string FullProductName { get { return m_Configuration.FullProductName; } }
        public static string HomeSyncFolderNameOnDisk { get { return m_Configuration.HomeSyncFolderNameOnDisk; } }
        public static string TeamSyncFolderNameOnDisk { get { return m_Configuration.TeamSyncFolderNameOnDisk; } }
        public static string DataFolderCompanyName { get { return m_Configuration.DataFolderCompanyName; } }
        public static string DataFolderName { get { return m_Configuration.DataFolderName; } }
        public static string AutostartKey { get { return m_Configuration.AutostartKey; } }
        public static Guid HomeCLSID { get { return m_Configuration.HomeCLSID; } }
        public static Guid CommonCLSID { get { return m_Configuration.CommonCLSID; } }
        public static System.Collections.Generic.IList<string> Languages { get { return m_Configuration.Languages; } }
        public static string CopyrightHolder { get { return m_Configuration.CopyrightHolder; } }
        public static string Website { get { return m_Configuration.Website; } }
        public static string ExternalCommunicationUrl { get { return m_Configuration.ExternalCommunicationUrl; } }
        public static string StorageServiceName { get { return m_Configuration.StorageServiceName; } }
        /// <summary>
        /// Same override rule as Hostname, keyed by UpdateManifestUrl.
        /// </summary>
        public static string UpdateManifestUrl { get { var updateUrl = m_Configuration.UpdateManifestUrl; if (System.Configuration.ConfigurationManager.AppSettings["UpdateManifestUrl"] != null) { updateUrl = System.Configuration.ConfigurationManager.AppSettings["UpdateManifestUrl"]; } return updateUrl; } }
        public static string ShutdownPort { get { return m_Configuration.ShutdownPort; } }
        public static string DefaultSyncFolderLocation { get { return m_Configuration.DefaultSyncFolderLocation; } }
        public static Color LogoBackgroundColor { get { return m_Configuration.LogoBackgroundColor; } }
        public static Color LineColor { get { return m_Configuration.LineColor; } }
    }
}
