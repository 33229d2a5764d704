using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Xml;
using log4net;
using Magnum.Extensions;
using Mellera.Sync.Common.Helpers;
using Mellera.Sync.Messaging;
using Mellera.Sync.Messaging.Messages;
using Mellera.Sync.UI.Assemblers;
using Mellera.Sync.UI.Models;

namespace Mellera.Sync.UI.Utils
{
    /// <summary>
    /// Looks for a newer version in the update manifest and downloads its setup file. App checks
    /// once at start; Start repeats the check on a timer and announces a downloaded setup on the
    /// bus.
    /// </summary>
    public class UpdateWatcher : IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly IMessageBus m_MessageBus;
        private Timer m_Timer;
        private string m_InstallationFileFullName;

        /// <summary>
        /// Time between two checks after Start.
        /// </summary>
        internal TimeSpan CheckInterval { get; set; } = 1.Hours();

        public UpdateWatcher(IMessageBus messageBus)
        {
            m_MessageBus = messageBus ?? throw new ArgumentNullException(nameof(messageBus));
        }

        /// <summary>
        /// True when the manifest holds a version newer than the running one whose from/to range
        /// covers the running version; its setup is then downloaded.
        /// </summary>
        public bool CheckForUpdate()
        {
            var currentVersion = ApplicationHelper.GetCurrentVersion();

            using (var webClient = new WebClient())
            {
                var manifestXml = new XmlDocument();
                manifestXml.LoadXml(webClient.DownloadString(ConfigurationHelper.UpdateManifestUrl));
                var manifest = UpdateAssembler.Convert(manifestXml);

                UpdateVersion update = manifest.UpdateVersions
                    .Where(v => v.Version > currentVersion && v.FromVersion <= currentVersion && currentVersion <= v.ToVersion)
                    .OrderByDescending(v => v.Version)
                    .FirstOrDefault();

                if (update == null)
                {
                    return false;
                }

                var updateDirectory = Path.Combine(ApplicationHelper.GetLocalAppDataDirectory(), "Update");
                Directory.CreateDirectory(updateDirectory);
                var fileName = Path.Combine(updateDirectory, Path.GetFileName(new Uri(update.UpdateUrl).LocalPath));

                Logger.InfoFormat("Downloading version {0} from {1}", update.Version, update.UpdateUrl);
                webClient.DownloadFile(update.UpdateUrl, fileName);
                m_InstallationFileFullName = fileName;
                return true;
            }
        }

        /// <summary>
        /// The setup file of the last update found, or null.
        /// </summary>
        public string GetInstallationFileFullName()
        {
            return m_InstallationFileFullName;
        }

        public void Start()
        {
            m_Timer = new Timer(OnTimer, null, CheckInterval, CheckInterval);
        }

        public void Stop()
        {
            m_Timer?.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Once a setup is downloaded the checks stop: App installs it and exits.
        /// </summary>
        private void OnTimer(object state)
        {
            try
            {
                if (CheckForUpdate())
                {
                    Stop();
                    m_MessageBus.OnNewVersionDownloaded.Publish(new NewVersionDownloadedMessage(GetInstallationFileFullName()));
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Check for update was unsuccessful!", ex);
            }
        }

        public void Dispose()
        {
            m_Timer?.Dispose();
            m_Timer = null;
        }
    }
}
