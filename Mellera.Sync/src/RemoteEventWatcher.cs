/*
 * Connects to a SignalR hub so the sync client can react to server-side events and report its own
 * changes. Start must be called first: it starts a pool fiber and routes sync-ended bus messages
 * to OnSyncEnded on that fiber. The hub connection is built lazily the first time a sync ends
 * without error; after that each such sync sends the changed directories to the hub. Hub callbacks
 * for directory, unlink and space events either trigger a sync through the sync manager or publish
 * an unlink message on the bus. When the connection closes, the initialized flag is cleared, so
 * the next sync end connects and subscribes again.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using log4net;
using Retlang.Fibers;
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Services;
using Mellera.Sync.Common.Helpers;
using Mellera.Sync.Interfaces;
using Mellera.Sync.Messaging;
using Mellera.Sync.Messaging.Messages;

namespace Mellera.Sync
{
    public class RemoteEventWatcher : IRemoteEventWatcher, IDisposable
    {
        /// <summary>
        /// Makes the initialized check and the connection setup in Initialize happen as one step.
        /// </summary>
        private readonly object m_LockObj = new object();

        readonly ISyncManager m_SyncManager;

        readonly IMessageBus m_Bus;
      
        readonly ISettingsService m_SettingsService;

        readonly ISyncClientsService m_SyncClientsService;

        readonly ISyncWatcher m_SyncWatcher;

        readonly IUsersService m_UsersService;

        /// <summary>
        /// OnSyncEnded runs on this fiber, so sync-ended messages are handled one after another.
        /// </summary>
        readonly IFiber m_Fiber;

        static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        HubConnection m_Connection;

        IHubProxy m_HubProxy;

        /// <summary>
        /// Volatile because the Closed handler clears it without taking m_LockObj, while Initialize
        /// reads it under the lock.
        /// </summary>
        volatile bool m_IsInitialized = false;

        /// <summary>
        /// Set by Initialize before the connection starts, so it can hold a value even when the
        /// connect fails. It is Guid.Empty before the first attempt, and the same holds for the two
        /// ids below.
        /// </summary>
        Guid m_SpaceId;

        Guid m_ClientId;

        Guid m_UserId;

        public RemoteEventWatcher(ISyncManager syncManager, IMessageBus messageBus, ISettingsService settingsService, IUsersService usersService, ISyncClientsService syncClientsService, ISyncWatcher syncWatcher)
        {
            if (syncManager == null)
                throw new ArgumentNullException("syncManager");

            if (messageBus == null)
                throw new ArgumentNullException("messageBus");

            if (settingsService == null)
                throw new ArgumentNullException("settingsService");

            if (usersService == null)
                throw new ArgumentNullException("usersService");

			if (syncClientsService == null)
				throw new ArgumentNullException("syncClientsService");

            if (syncWatcher == null)
                throw new ArgumentException("syncWatcher");
            

            this.m_SyncManager = syncManager;
            this.m_Bus = messageBus;
            this.m_SettingsService = settingsService;
            this.m_UsersService = usersService;
            this.m_SyncClientsService = syncClientsService;
            this.m_SyncWatcher = syncWatcher;
            // The fiber does nothing until Start is called.
            this.m_Fiber = new PoolFiber();
        }

        public void Start()
        {
            m_Fiber.Start();
            m_Bus.OnSyncEnded.Subscribe(m_Fiber, OnSyncEnded);
        }

        void Initialize()
        {
            lock (m_LockObj)
            {
                // After a successful connect this returns at once. After a failure the flag stays
                // false, so the next sync end tries again.
                if (m_IsInitialized)
                    return;

                try
                {

                    logger.Info("Initializing remote event watcher");

                        // Each service call runs on the thread pool and is waited on
                        // synchronously. A failure surfaces as an AggregateException, which the
                        // catch below logs.
                        var subscription = Task.Run(async () => await m_SettingsService.GetSubscriptionAsync()).Result;

                        var me = Task.Run(async () => await m_UsersService.GetMeAsync()).Result;

                        var info = Task.Run(async () => await this.m_SyncClientsService.GetInfoAsync()).Result;

                        string syncNotificationUrl = info.SyncNotificationUrl;

                        this.m_SpaceId = info.SpaceId;
                        this.m_ClientId = ApplicationHelper.GetLicenseId();
                        this.m_UserId = me.Id;

                        // The connection, its handlers and the proxy are built only once. Later
                        // attempts after a close reuse them and repeat only Start and Subscribe.
                        if (m_Connection == null)
                        {
                            this.m_Connection = new HubConnection(FixUrl(syncNotificationUrl));
                            this.m_Connection.Closed += Connection_Closed;
                            this.m_Connection.Reconnecting += Connection_Reconnecting;
                            this.m_Connection.Reconnected += Connection_Reconnected;
                            this.m_Connection.Received += m_Connection_Received;
                            m_HubProxy = m_Connection.CreateHubProxy("SyncEventHub");
                            SetupListeners();
                        }

                        // The connection must be started before Subscribe is invoked. The space id
                        // is passed so the server sends events for this space.
                        Task.Run(() => m_Connection.Start()).Wait();

                        // Invoke Subscribe method in server
                        Task.Run(() => m_HubProxy.Invoke("Subscribe", m_SpaceId.ToString())).Wait();

                        // Reached only when both Start and Subscribe succeeded.
                        m_IsInitialized = true;

                }
                catch (Exception ex)
                {
                    logger.Error("Connect to synchub failed, will continue without sever events", ex);
                    // Ignore error and continue without hub events
                }
            }
        }

        /// <summary>
        /// Drops one trailing slash and appends "2", so "notify/" and "notify" both become
        /// "notify2". A null url throws, and Initialize catches that.
        /// </summary>
        static String FixUrl(String url)
        {
            if (url.EndsWith("/", StringComparison.Ordinal))
                url = url.Remove(url.Length - 1);
            return url + "2";
        }

        /// <summary>
        /// Registers the handlers for the three server events. Initialize calls this before the
        /// connection starts.
        /// </summary>
        void SetupListeners()
        {
            // Set up listenres
            m_HubProxy.On<DirectoryChangedMessage>("OnDirectoryChanged", OnDirectoryChanged);
            m_HubProxy.On<Client>("OnUnlink", OnUnlink);
            m_HubProxy.On("OnSpaceChanged", OnSpaceChanged);
        }

        void OnSyncEnded(SyncEndedMessage message)
        {
            try
            {
                // A sync that ended with an exception neither connects nor notifies the hub.
                if (message.Exception != null)
                    return;
                
                Initialize();

                // Changes are sent only while the hub is connected. Otherwise nothing is reported
                // for this sync.
                if (message.UpdateClients && m_Connection.State == ConnectionState.Connected)
                {
                    try
                    {
                        var spaceId = m_SpaceId.ToString();
                        var clientId = m_ClientId.ToString();
                        var userId = m_UserId.ToString();
                        var changeDirs = message.ChangedDirectories.Select(d => d.ToString()).ToArray();
                        // This is the reverse of IsTeam, so other clients can read the root back
                        // from the message.
                        var rootType = message.IsTeam ? "COMMON" : "HOME";
                        
                        // The invoke is not awaited. Its errors are not caught here, and the debug
                        // line below is written before the send completes.
                        Task.Run(() => m_HubProxy.Invoke("DirectoryChanged", spaceId, clientId, userId, changeDirs, rootType));
                        
                        if (logger.IsDebugEnabled) logger.Debug("DirectoryChanged sent. Folder: " + rootType + ", Changed directories: " + string.Join(",", changeDirs));
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Failed to invoke 'DirectoryChanged'", ex);
                    }
                } // END OF DIRECTORYCHANGED SEND
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        void OnUnlink(Client client)
        {
            try
            {
                // Compares against the license-based client id. Unlink events aimed at other
                // clients are ignored.
                if (client.ClientId == m_ClientId.ToString())
                {
                    m_Bus.OnUnlink.Publish(new EmptyMessage());
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        void OnSpaceChanged()
        {
            try
            {
                // Any space change triggers a sync through the overload with no arguments.
                m_SyncManager.DoSync();
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        void Unsubscribe()
        {
            if (m_HubProxy != null)
            {
                try
                {
                    // Uses the space id from the last Initialize and blocks until the server
                    // answers.
                    Task.Run(() => m_HubProxy.Invoke("UnSubscribe", m_SpaceId.ToString())).Wait();
                }
                catch (Exception ex)
                {
                    logger.Error("Failed to invoke 'UnSubscribe'", ex);
                }
            }
        }

        /// <summary>
        /// The method is async void, so the catch below is the only place where errors from the
        /// awaits are handled.
        /// </summary>
        async void OnDirectoryChanged(DirectoryChangedMessage message)
        {
            try
            {
              
                // IsTeam throws for an unknown Root, and that error ends up logged below.
                if (!message.IsTeam())
                {
                    // A home change matters only when it comes from the same user and touches a
                    // watched home folder. If so, it triggers DoSync(false).
                    if (message.UserId == m_UserId && await m_SyncWatcher.IsInDirectoryList(message.Folders, SyncRoot.Home))
                    {
                        m_SyncManager.DoSync(false);
                    }
                }
                else
                {
                    // Common-folder changes from any user are checked against the watched common
                    // folders.
                    bool isInCommon = await m_SyncWatcher.IsInDirectoryList(message.Folders, SyncRoot.Common);

                    if (isInCommon)
                    {
                        m_SyncManager.DoSync(true);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        void Connection_Closed()
        {
            // Clearing the flag makes the next successful sync end run Initialize again, which
            // restarts the existing connection.
            this.m_IsInitialized = false;
            logger.Debug("Connection closed!");
        }

        void Connection_Reconnecting()
        {
            logger.Debug("Reconnecting!");
        }

        void Connection_Reconnected()
        {
            logger.Debug("Reconnected!");
        }

        void m_Connection_Received(string message)
        {
            if (logger.IsDebugEnabled)
                logger.DebugFormat("Received: {0}", message);
        }

        /// <summary>
        /// The finalizer makes no call to the server, which could block the finalizer thread: it
        /// neither unsubscribes nor stops the connection.
        /// </summary>
        ~RemoteEventWatcher()
        {
            // With false, no server calls are made; only the fiber is disposed.
            Cleanup(false);
        }

        /// <summary>
        /// Dispose uses the default true. That unsubscribes from the hub first, while the
        /// connection is still open, and disposes the connection afterwards.
        /// </summary>
        void Cleanup(bool disposing = true)
        {
            try
            {
                if (disposing)
                    this.Unsubscribe();

                // This also stops OnSyncEnded from being called again.
                if (this.m_Fiber != null)
                    m_Fiber.Dispose();

                if (disposing && m_Connection != null)
                {
                    m_Connection.Dispose();
                }
            }
            catch
            {
                // Ignore cleanup errors
            }
        }

        bool m_Disposed;

        /// <summary>
        /// The getter is synchronized on the instance, the same lock Dispose holds.
        /// </summary>
        private bool Disposed
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get { return m_Disposed; }
        }

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void Dispose()
        {
            // A second call to Dispose does nothing. After the first call, finalization is
            // suppressed, so the fiber is not disposed a second time by the finalizer.
            if (!m_Disposed)
            {
                this.Cleanup();

                // Set disposed to true;        
                m_Disposed = true;

                // Suppress finalization.
                GC.SuppressFinalize(this);
            }
        }


    }
}
