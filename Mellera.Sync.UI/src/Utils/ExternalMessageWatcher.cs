/*
 * Wraps a WCF service host around the one service instance it is given. Start opens the host and
 * Dispose closes it. The endpoint uses the IExternalMessageService contract over TCP at the
 * configured address.
 */
using System;
using System.Reflection;
using System.ServiceModel;
using log4net;
using Mellera.Sync.Common.Entities;
using Mellera.Sync.Common.Helpers;

namespace Mellera.Sync.UI.Utils
{
    /// <summary>
    /// Hosts the external message service on NetTcpBinding at the external communication address.
    /// </summary>
    public class ExternalMessageWatcher : IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly IExternalMessageService m_ExternalMessageService;
        private ServiceHost m_ServiceHost;

        public ExternalMessageWatcher(IExternalMessageService externalMessageService)
        {
            m_ExternalMessageService = externalMessageService ?? throw new ArgumentNullException(nameof(externalMessageService));
        }

        public void Start()
        {
            // Passing an instance rather than a type makes WCF use that object for every call,
            // which needs the single instance mode the service class declares.
            m_ServiceHost = new ServiceHost(m_ExternalMessageService);
            m_ServiceHost.AddServiceEndpoint(typeof(IExternalMessageService), new NetTcpBinding(), ConfigurationHelper.ExternalCommunicationUrl);
            m_ServiceHost.Open();
            Logger.InfoFormat("Listening for external messages at {0}", ConfigurationHelper.ExternalCommunicationUrl);
        }

        public void Dispose()
        {
            try
            {
                // Close waits for a graceful shutdown and can throw, for example on a faulted
                // host; Abort then tears it down at once.
                m_ServiceHost?.Close();
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not close the external message host.", ex);
                m_ServiceHost?.Abort();
            }
            // With the field cleared, a second Dispose does nothing.
            m_ServiceHost = null;
        }
    }
}
