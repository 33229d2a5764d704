/*
 * Start opens a TCP listener and hands it to a background loop. The loop accepts one client at a
 * time, reads one line and publishes a shutdown message when the line matches. Dispose stops the
 * listener, which ends the loop. The port comes from configuration and must parse as an integer,
 * or Start throws.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using Mellera.Sync.Common.Helpers;
using Mellera.Sync.Messaging;
using Mellera.Sync.Messaging.Messages;

namespace Mellera.Sync.UI.Utils
{
    /// <summary>
    /// Lets the installer close the running client: listens on the shutdown port of the loopback
    /// address and publishes OnShutdown when a client sends the line "shutdown".
    /// </summary>
    public class ShutdownWatcher : IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const string ShutdownRequest = "shutdown";

        private readonly IMessageBus m_MessageBus;
        private TcpListener m_Listener;

        public ShutdownWatcher(IMessageBus messageBus)
        {
            m_MessageBus = messageBus ?? throw new ArgumentNullException(nameof(messageBus));
        }

        /// <summary>
        /// receiveTimeout is the time in ms a connected client has to send its request.
        /// </summary>
        public void Start(int receiveTimeout)
        {
            m_Listener = new TcpListener(IPAddress.Loopback, int.Parse(ConfigurationHelper.ShutdownPort));
            m_Listener.Start();
            // The listener is passed in rather than read from m_Listener, so the loop keeps its
            // own reference after Dispose clears the field.
            Task.Run(() => AcceptRequests(m_Listener, receiveTimeout));
        }

        private async Task AcceptRequests(TcpListener listener, int receiveTimeout)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    // Stopping the listener makes this await fail, which is the loop's only way
                    // out.
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception ex) when (ex is ObjectDisposedException || ex is SocketException)
                {
                    // The listener was stopped.
                    return;
                }

                try
                {
                    using (client)
                    using (var reader = new StreamReader(client.GetStream()))
                    {
                        // Set before ReadLine, so a client that connects and sends nothing fails
                        // with a timeout instead of blocking every later request.
                        client.ReceiveTimeout = receiveTimeout;
                        var request = reader.ReadLine();
                        // Case and surrounding spaces are ignored, so "  SHUTDOWN " matches; a
                        // connection closed before any line gives null, which never matches.
                        if (ShutdownRequest.Equals(request?.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            Logger.Info("Shutdown requested.");
                            m_MessageBus.OnShutdown.Publish(new EmptyMessage());
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure with one client is only logged, and the loop goes on to accept the
                    // next one.
                    Logger.Warn("Could not read shutdown request.", ex);
                }
            }
        }

        public void Dispose()
        {
            m_Listener?.Stop();
            m_Listener = null;
        }
    }
}
