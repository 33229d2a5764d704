/*
 * Keeps the last known network state in one field and turns the system's availability notices into
 * up and down messages on the bus. The starting state is read in the constructor, so a first
 * notice that agrees with it publishes nothing. The subscription to the system event lasts until
 * Dispose.
 */
using System;
using System.Net.NetworkInformation;
using System.Reflection;
using log4net;
using Mellera.Sync.Messaging;
using Mellera.Sync.Messaging.Messages;

namespace Mellera.Sync.UI.Utils
{
    /// <summary>
    /// Publishes OnNetworkConnectionUp and OnNetworkConnectionDown when the network comes and
    /// goes. It watches from its creation on; App only resolves it.
    /// </summary>
    public class ConnectionWatcher : IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly IMessageBus m_MessageBus;
        private readonly object m_Lock = new object();
        /// <summary>
        /// Read and written only under m_Lock, since availability notices can arrive on other
        /// threads.
        /// </summary>
        private ConnectionState m_ConnectionState;

        public ConnectionWatcher(IMessageBus messageBus)
        {
            m_MessageBus = messageBus ?? throw new ArgumentNullException(nameof(messageBus));
            m_ConnectionState = NetworkInterface.GetIsNetworkAvailable() ? ConnectionState.Up : ConnectionState.Down;
            NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
        }

        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            var newState = e.IsAvailable ? ConnectionState.Up : ConnectionState.Down;
            lock (m_Lock)
            {
                // Only a change is published, so a repeated notice starts or stops nothing.
                if (newState == m_ConnectionState)
                {
                    return;
                }
                m_ConnectionState = newState;
            }

            // Logging and publishing run outside the lock, so a slow subscriber does not hold up
            // the state check of the next notice.
            Logger.InfoFormat("Network connection {0}", newState);
            if (newState == ConnectionState.Up)
            {
                m_MessageBus.OnNetworkConnectionUp.Publish(new EmptyMessage());
            }
            else
            {
                m_MessageBus.OnNetworkConnectionDown.Publish(new EmptyMessage());
            }
        }

        public void Dispose()
        {
            // The static event holds a reference to this watcher until the handler is removed
            // here.
            NetworkChange.NetworkAvailabilityChanged -= NetworkChange_NetworkAvailabilityChanged;
        }
    }
}
