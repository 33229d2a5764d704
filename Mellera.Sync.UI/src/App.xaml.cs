/*
 * Boots the WPF sync client. Startup runs in this order: register all services in the Castle
 * container, enforce one instance per user with a named mutex, set up log4net, and check for an
 * update. If an update is found it hands off to the installer. Otherwise it migrates local data,
 * starts the background watchers and finally runs the login and license checks before showing the
 * main window. The static mutex and the dispatcher fiber are shared between startup and the
 * message-bus callbacks. Components must be registered first, because even the second-instance
 * branch resolves services from the container.
 */
using Castle.MicroKernel.Registration;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Mellera.Api4.Wrapper.Configuration;
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Extensions;
using Mellera.Api4.Wrapper.Services;
using Mellera.Api4.Wrapper.Services.Impl;
using Mellera.OverlayDatabase;
using Mellera.Sync.BaseResources;
using Mellera.Sync.Common;
using Mellera.Sync.Common.BaseClasses;
using Mellera.Sync.Common.Dao;
using Mellera.Sync.Common.Dao.Impl;
using Mellera.Sync.Common.Dto;
using Mellera.Sync.Common.Entities;
using Mellera.Sync.Common.Helpers;
using Mellera.Sync.Common.Ioc;
using Mellera.Sync.Common.Utils;
using Mellera.Sync.Interfaces;
using Mellera.Sync.Messaging;
using Mellera.Sync.Messaging.Messages;
using Mellera.Sync.UI.Helpers;
using Mellera.Sync.UI.Managers;
using Mellera.Sync.UI.Utils;
using Mellera.Sync.UI.Views;
using Mellera.Sync.Utilities;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using System.Windows;
using System.Windows.Threading;
using Retlang.Fibers;

namespace Mellera.Sync.UI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Sent to the server as the product name in the user agent built by InstallComponents.
        /// </summary>
        static readonly String PRODUCTNAME = "MelleraSync";

        private static readonly ILog Logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Owned from IsProcessRunning for the life of the process and disposed only by
        /// ReleaseMutex.
        /// </summary>
        private static Mutex InstanceMutex;
        /// <summary>
        /// Dispatcher-backed fiber, so message-bus callbacks subscribed in StartWatchers run on the
        /// WPF UI thread.
        /// </summary>
        IFiber m_Fiber;

        /// <summary>
        /// The mutex is disposed before the new process starts, so that process's IsProcessRunning
        /// check can create it as new. No arguments are passed, so any /l= language argument is
        /// dropped on restart.
        /// </summary>
        internal static void RestartApp()
        {
            ReleaseMutex();
            Process.Start(Process.GetCurrentProcess().MainModule.FileName, "");
            ExitApplication();
        }

        /// <summary>
        /// Orderly shutdown: close the main window, dispose the container, then shut down WPF. If
        /// any of these steps throws, the catch ends the process with exit code 0 instead.
        /// </summary>
        internal static void ExitApplication()
        {
            try
            {
                Logger.Info("Application shutdown!");
                ApplicationHelper.ShowNavigationPaneShortcut(false);
                Container.Instance.Resolve<MainWindow>().CloseApplication();
                Container.Dispose();
                Current.Shutdown();
            }
            catch
            {
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Declared async void because it overrides a void method; it awaits LaunchApp at the end
        /// of the normal path.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Enables TLS 1.0, 1.1 and 1.2 for outgoing ServicePointManager connections before any
            // service is created.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // Must run before the single-instance check, because the second-instance branch
            // resolves ISyncManager.
            InstallComponents();

            #region Single instance application

            // A second instance only opens the home sync folder; Process.Start on a directory path
            // opens it in the shell. It then exits. Errors there are logged but do not stop the
            // exit.
            if (IsProcessRunning(Process.GetCurrentProcess()))
            {
                try
                {
                    var folder = Container.Instance.Resolve<ISyncManager>().GetHomeSyncFolder();

                    if (folder != null)
                    {
                        var libary = folder.LocalPath;

                        if (Directory.Exists(libary))
                        {
                            Process.Start(libary);
                        }
                    }
                }catch(Exception exc)
                {
                    Logger.Error(exc);
                }


                ExitApplication();
                return;
            }

            #endregion

            // Null when no /l= argument was given.
            var language = GetLanguage(e.Args);

            // Started before StartWatchers so subscriptions have a running fiber to post to.
            m_Fiber = new DispatcherFiber(Current.Dispatcher);
            m_Fiber.Start();
            
            ConfigureLogging();

            Logger.InfoFormat("Entering application v{0}", ApplicationHelper.GetCurrentVersion());


            ApplicationHelper.SetCulture(language);
            
            // A failed update check is logged and treated as no update, so startup continues.
            var updateWatcher = Container.Resolve<UpdateWatcher>();
            bool foundUpdates = false;

            try
            {
                foundUpdates = updateWatcher.CheckForUpdate();
            }
            catch (Exception exc)
            {
                Logger.Error("Check for update at program startup was unsuccessful!", exc);
            }

            // InstallNewVersion acts only if the installer file exists, and in that case it always
            // ends by calling ExitApplication.
            if (foundUpdates)
            {
                Logger.Info("Program update where found at startup!");
                var file = updateWatcher.GetInstallationFileFullName();
                InstallNewVersion(file);

            }
            else
            {

                //
                // old md files in local app data dir should be removed
                //
                if (DatabaseHelper.IsNewVersion())
                {
                    // Deletes every .md file directly in the local app data directory, only when
                    // DatabaseHelper reports a new version.
                    Directory.GetFiles(ApplicationHelper.GetLocalAppDataDirectory(), "*.md").ToList().ForEach(f => File.Delete(f));
                }

                // Runs before any watcher or DAO-backed service is started.
                DatabaseHelper.UpdateDatabase();


                #region Hostname
                // A configured hostname replaces the API base URI on the ServiceOptions instance
                // that all API services share.
                var overrideHost = ApplicationHelper.GetHostname();
                if (overrideHost != null)
                    Container.Instance.Resolve<ServiceOptions>().BaseUri = new Uri(overrideHost);
                #endregion

                // Debug mode lowers the root threshold from Info, set by ConfigureLogging, to All.
                if (ApplicationHelper.GetDebugMode())
                {
                    UpdateLoggerRootLevel(true);
                }

                // Watchers start before the login and license checks in LaunchApp.
                StartWatchers();

                await LaunchApp();

            }
        }

        /// <summary>
        /// Order of checks: token, then one migration attempt and a second token check, then the
        /// login dialog. Next comes the license, where the setup wizard runs if the license id is
        /// empty. Cancelling at any step exits the application.
        /// </summary>
        private async Task LaunchApp()
        {
            MainWindow win = Container.Instance.Resolve<MainWindow>();

            // Sets it as Application.MainWindow before any dialog opens.
            MainWindow = win;

            if (!await HasToken())
            {
                await MigrateOldConfiguration();

                // try again after migration
                if (!await HasToken())
                {
                    // Pre-fills the login dialog with the stored username, or an empty string.
                    var username = ApplicationHelper.GetUsername() ?? string.Empty;
                    if (await Container.Resolve<IDialogManager>().ShowLoginDialog(null, username) != true)
                    {
                        ExitApplication();
                        return;
                    }
                }
            }

            // Stays null when the configuration is already valid. Null passes the check below, so
            // the window is shown without the wizard.
            bool? licenseWizardResult = default(bool?);

            if (!HasValidConfiguration())
            {
                licenseWizardResult = ShowSetupWizard();

                if (licenseWizardResult != true)
                {
                    ExitApplication();
                    return;
                }
            }


            if (licenseWizardResult != false)
            {
                // An empty license id adds no license header to API requests.
                Guid globalLicenseId = ApplicationHelper.GetLicenseId();

                if (globalLicenseId != Guid.Empty)
                {
                    Container.Instance.Resolve<ServiceOptions>().SetLicenseHeader(globalLicenseId);
                }

                win.Show();
                // The window is shown and then immediately minimized to the tray.
                win.MinimizeToTray(true);
            }
            else
            {
                ExitApplication();
            }

        }


        /// <summary>
        /// TransactionScopeAsyncFlowOption.Enabled lets the ambient transaction flow across the
        /// awaits. Both steps therefore commit together only when Complete is reached. Any
        /// exception skips Complete, so the scope rolls back on dispose. The exception is then
        /// logged and swallowed, and LaunchApp just checks the token again.
        /// </summary>
        private async Task MigrateOldConfiguration()
        {
            try
            {
                var mhelper = Container.Resolve<SettingsMigrationHelper>();
                if (await mhelper.IsMigrationNeeded())
                {
                    using (var tx = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                    {
                        await mhelper.MigrateAuthentication();
                        await mhelper.RepairSyncFolders();

                        // only complete if successful!
                        tx.Complete();
                    }    
                }
            }
            catch (Exception exc)
            {
                Logger.Error("Failed to migrate old authentication", exc);
            }
        }

        /// <summary>
        /// Valid means only that a non-empty license id is stored.
        /// </summary>
        bool HasValidConfiguration()
        {
            if (ApplicationHelper.GetLicenseId() == Guid.Empty)
                return false;

            return true;
        }
        



        /// <summary>
        /// A stored token is not enough; a hostname must also be configured.
        /// </summary>
        async Task<bool> HasToken()
        {
            var token = await Container.Resolve<ITokenStore>().GetAsync();
            var host = ApplicationHelper.GetHostname();
            return token != null && host != null;
        }

        /// <summary>
        /// ShowDialog returns true, false or null; LaunchApp continues only on true.
        /// </summary>
        static bool? ShowSetupWizard()
        {
            return Container.Instance.Resolve<SetupWizard>().ShowDialog();
        }





        /// <summary>
        /// Marking the exception handled stops WPF from tearing the process down abruptly. The user
        /// sees a generic error box and the app then exits through the normal shutdown path.
        /// </summary>
        void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {

            Logger.Fatal(e.Exception);
            e.Handled = true;

            MessageBox.Show(ResourceHelper.ErrorMsg_General_UnhandledException_Message, ResourceHelper.ErrorMsg_Title, MessageBoxButton.OK, MessageBoxImage.Error);

            Logger.Info("Exiting application due to unhandled exception.");

            ExitApplication();
        }



        void InstallComponents()
        {
            // Registered below as a single instance, so later changes to it are seen by every
            // service. Those changes are BaseUri in OnStartup and the license header in LaunchApp.
            var serviceOptions = new ServiceOptions()
            {
                UserAgent = new UserAgent()
                {
                    ProductName = PRODUCTNAME,
                    Version = ApplicationHelper.GetCurrentVersion(),
                    OperatingSystem = Environment.OSVersion.VersionString,
                    IsArchitectureX64 = Environment.Is64BitOperatingSystem,
                    Branding = ConfigurationHelper.Branding
                }
            };

            // In Windsor, components default to singleton unless marked transient. The first
            // registration for a service is its default. A component that depends on its own
            // service receives the next registration for it. That gives the chains
            // CachingSyncClientsService -> SyncClientsService and UsersServiceWrapper ->
            // CachingUsersService -> UsersService. Sync policy and sync info are cached for 24
            // hours, users for 30 seconds.
            Container.Instance.Register(
                            Classes.FromThisAssembly().BasedOn<ViewModelBase>().LifestyleTransient(),
                            Component.For<ISyncManager>().ImplementedBy<SyncManager>(),
                            Component.For<IOverlayManager>().ImplementedBy<OverlayManager>(),
                            Component.For<IRemoteStore>().ImplementedBy<RemoteStore>().LifeStyle.Transient,
                            Component.For<ShutdownWatcher>().ImplementedBy<ShutdownWatcher>(),
                            Component.For<ConnectionWatcher>().ImplementedBy<ConnectionWatcher>(),
                            Component.For<UpdateWatcher>().ImplementedBy<UpdateWatcher>(),
                            Component.For<TransferEventWatcher>().ImplementedBy<TransferEventWatcher>(),
                            Component.For<IRemoteEventWatcher>().ImplementedBy<RemoteEventWatcher>(),
                            Component.For<ExternalMessageWatcher>().ImplementedBy<ExternalMessageWatcher>(),


                            Component.For<IAppSettingDao, IDaoBase>().ImplementedBy<AppSettingDao>(),
                            Component.For<ISyncFolderDao, IDaoBase>().ImplementedBy<SyncFolderDao>(),
                            Component.For<IAccountDao, IDaoBase>().ImplementedBy<AccountDao>(),
                            Component.For<ITransferEventDao, IDaoBase>().ImplementedBy<TransferEventDao>(),
                            Component.For<ISyncEventDao, IDaoBase>().ImplementedBy<SyncEventDao>(),

                            Component.For<IDataManager>().Instance(new DataManager(Path.Combine(ApplicationHelper.GetLocalAppDataDirectory(), "overlay.db"))),
                            Component.For<IClient, Mellera.Sync.Common.Utils.Client>().Instance(Mellera.Sync.Common.Utils.Client.GetClient()),

                            Component.For<ITokenStore>().ImplementedBy<DbTokenStore>(),
                            Component.For<IIdentityService>().ImplementedBy<Mellera.Api4.Wrapper.Services.Impl.IdentityService>(),
                            Component.For<ServiceOptions>().Instance(serviceOptions),

                            Component.For<IFilesService>().ImplementedBy<Mellera.Api4.Wrapper.Services.Impl.FilesService>(),
                            Component.For<ISettingsService>().ImplementedBy<Mellera.Api4.Wrapper.Services.Impl.SettingsService>(),


                            Component.For<IFileShareService>().ImplementedBy<Mellera.Api4.Wrapper.Services.Impl.FileSharesService>(),
                            Component.For<IUploadService>().ImplementedBy<Mellera.Api4.Wrapper.Services.Impl.UploadService>(),
                            Component.For<IDownloadService>().ImplementedBy<Mellera.Api4.Wrapper.Services.Impl.DownloadService>(),
                            Component.For<IInternalClientService, ISyncWatcher>().ImplementedBy<SyncWatcher>(),
                            Component.For<Mellera.Api4.Wrapper.Services.IInternalClientService>().ImplementedBy<Mellera.Api4.Wrapper.Services.Impl.InternalClientService>(),

                            // Cache & Wrappers
                            Component.For<ICache<SyncPolicy>>().ImplementedBy<DefaultCache<SyncPolicy>>().DependsOn(Dependency.OnValue(typeof(TimeSpan), TimeSpan.FromHours(24.0))),
                            Component.For<ICache<SyncInfo>>().ImplementedBy<DefaultCache<SyncInfo>>().DependsOn(Dependency.OnValue(typeof(TimeSpan), TimeSpan.FromHours(24.0))),
                            Component.For<ISyncClientsService>().ImplementedBy<Mellera.Api4.Wrapper.Services.Caching.CachingSyncClientsService>(),
                            Component.For<ISyncClientsService>().ImplementedBy<Mellera.Api4.Wrapper.Services.Impl.SyncClientsService>(), // Must be after caching service

                            Component.For<ICache<User>>().ImplementedBy<DefaultCache<User>>().DependsOn(Dependency.OnValue(typeof(TimeSpan), TimeSpan.FromSeconds(30.0))),
                            Component.For<IUsersService>().ImplementedBy<Mellera.Sync.Common.Helpers.UsersServiceWrapper>(),
                            Component.For<IUsersService>().ImplementedBy<Mellera.Api4.Wrapper.Services.Caching.CachingUsersService>(),
                            Component.For<IUsersService>().ImplementedBy<Mellera.Api4.Wrapper.Services.Impl.UsersService>(), // Must be after caching service

                            Component.For<IExternalMessageService>().ImplementedBy<ExternalMessageService>(),

                            Component.For<IDialogManager>().ImplementedBy<DialogManager>(),

                            // Messagebus
                            Component.For<IMessageBus>().ImplementedBy<MessageBus>(),

                            // Helpers
                            Component.For<SettingsMigrationHelper>().ImplementedBy<SettingsMigrationHelper>(),

                            // Views
                            Component.For<SelectiveSync>().ImplementedBy<SelectiveSync>().LifestyleTransient(),
                            Component.For<Login>().ImplementedBy<Login>().LifestyleTransient(),
                            Component.For<SetupWizard>().ImplementedBy<SetupWizard>().LifestyleTransient(),
                            Component.For<Tour>().ImplementedBy<Tour>().LifestyleTransient(),
                            Component.For<NoLicense>().ImplementedBy<NoLicense>().LifestyleTransient(),
                            Component.For<Share>().ImplementedBy<Share>().LifestyleTransient(),
                            Component.For<ActivityLog>().ImplementedBy<ActivityLog>().LifestyleTransient(),
                            Component.For<MainWindow>().ImplementedBy<MainWindow>());

            // In resource owner flow the shared Client singleton is switched before any service
            // uses it.
            if (ApplicationHelper.GetIsResourceOwnerFlow())
            {
                var client = Container.Instance.Resolve<Mellera.Sync.Common.Utils.Client>();
                client.SetClientToResourceId();
            }
        }

        void StartWatchers()
        {
            // Subscriptions go through m_Fiber, so shutdown, new-version and share messages are
            // all handled on the UI thread.
            IMessageBus messageBus = Container.Resolve<IMessageBus>();
            messageBus.OnShutdown.Subscribe(m_Fiber, OnShutdownEvent);
            messageBus.OnNewVersionDownloaded.Subscribe(m_Fiber, OnNewVersionDownloadedEvent);
            messageBus.OnShare.Subscribe(m_Fiber, OnShareEvent);

            // Start watchers
            Container.Resolve<UpdateWatcher>().Start();
            // ConnectionWatcher is only resolved here, which creates its singleton; no Start is
            // called on it.
            Container.Resolve<ConnectionWatcher>();
            Container.Resolve<TransferEventWatcher>().Start();
            // The value 5000 is passed straight to ShutdownWatcher.Start.
            Container.Resolve<ShutdownWatcher>().Start(5000);
            Container.Resolve<IRemoteEventWatcher>().Start();
            Container.Resolve<IOverlayManager>().Start();
            Container.Resolve<ExternalMessageWatcher>().Start();
        }




        static bool IsProcessRunning(Process thisProc)
        {
            var name = string.Format("{0}/{1}/{2}", thisProc.ProcessName, ConfigurationHelper.FullProductName, Environment.UserName)
                .Replace(" ", string.Empty);
            // if a new instance, new is true
            bool @new;
            InstanceMutex = new Mutex(true, name, out @new);

            if (!@new)
                return true;

            // The static field also keeps the mutex referenced, so the process keeps owning it
            // until ReleaseMutex.
            GC.KeepAlive(InstanceMutex);

            return false;
        }



        /// <summary>
        /// Returns the text after the first '=' of the first argument containing "/l=". For
        /// example, { "/l=de-DE" } gives "de-DE". Text after a second '=' is dropped, and no match
        /// gives null.
        /// </summary>
        static String GetLanguage(String[] args)
        {
            String foundArg = Array.Find(args, s => s.Contains("/l="));

            if (foundArg != null)
            {
                foundArg = foundArg.Split('=')[1];
            }

            return foundArg;
        }



        static void ReleaseMutex()
        {
            InstanceMutex.Dispose();
        }



        /// <summary>
        /// Old logs are pruned before the appender opens synclog.log. The file rolls both monthly
        /// (yyyyMM) and at 900MB. MaxSizeRollBackups 0 keeps no size-rolled backups, and the .log
        /// extension is kept after the date suffix.
        /// </summary>
        static void ConfigureLogging()
        {
            CleanUpOldLogs();

            RollingFileAppender rfAppender = new RollingFileAppender
            {
                Name = "SyncRollingFileAppender",
                RollingStyle = RollingFileAppender.RollingMode.Composite,
                Encoding = System.Text.Encoding.UTF8,
                File = Path.Combine(ApplicationHelper.GetLocalAppDataDirectory(), "synclog.log"),
                DatePattern = "yyyyMM",
                MaxSizeRollBackups = 0,
                MaximumFileSize = "900MB",
                PreserveLogFileNameExtension = true,
                Layout = new PatternLayout("%date  [%thread]\t[%5level] [%type -> %method] - %message%newline")
            };
            // log4net applies the appender's properties only after ActivateOptions.
            rfAppender.ActivateOptions();

            var hierarchy = LogManager.GetRepository() as Hierarchy;
            hierarchy.Root.AddAppender(rfAppender);


            // Starts at Info; OnStartup may lower it to All in debug mode.
            UpdateLoggerRootLevel(false);
        }

        /// <summary>
        /// Depends on the order GetFiles returns. It drops the first entry, reverses the rest and
        /// spares the first three of the reversed list. For example, [a,b,c,d,e,f] becomes [b..f],
        /// then [f,e,d,c,b]; f, e and d are kept, and c and b are deleted. With four or fewer files
        /// nothing is deleted.
        /// </summary>
        static void CleanUpOldLogs()
        {
            var logDir = new DirectoryInfo(ApplicationHelper.GetLocalAppDataDirectory());
            if (logDir.Exists)
            {
                var logFiles = logDir.GetFiles("*.log").ToList();
                // First get rid of the other file otherwise the current file creation time changes.
                if (logFiles.Count > 0)
                    logFiles.RemoveAt(0);
                logFiles.Reverse();

                // After reversing, remove the 3 newest files from the list so they are not deleted
                for (var i = 0; i < 3; i++)
                {
                    if (logFiles.Count > 0)
                        logFiles.RemoveAt(0);
                }
                logFiles.ForEach(f => f.Delete());
            }
        }

        /// <summary>
        /// Setting Configured and raising ConfigurationChanged makes the new root level take effect
        /// for existing loggers.
        /// </summary>
        static void UpdateLoggerRootLevel(bool debugMode)
        {
            var hierarchy = LogManager.GetRepository() as Hierarchy;
            if (debugMode)
            {
                hierarchy.Root.Level = log4net.Core.Level.All;
            }
            else
            {
                hierarchy.Root.Level = log4net.Core.Level.Info;
            }

            hierarchy.Configured = true;
            hierarchy.RaiseConfigurationChanged(EventArgs.Empty);
        }



        void OnNewVersionDownloadedEvent(NewVersionDownloadedMessage msg)
        {
            // Arrives on the UI thread through m_Fiber, so the message box can be shown directly.
            InstallNewVersion(msg.InstallationFilePath);
        }

        /// <summary>
        /// Does nothing if the file is missing. Otherwise the update watcher is stopped and
        /// disposed first, so it cannot raise another update while the prompt is open. OK closes
        /// the window, disposes the container and starts the installer. Cancel only logs. In every
        /// case the finally block exits the application, so it never keeps running after this
        /// point.
        /// </summary>
        void InstallNewVersion(string path)
        {
            if (File.Exists(path))
            {
                try
                {
                    // stop workings
                    try
                    {
                        var _updateWatcher = Container.Resolve<UpdateWatcher>();
                        _updateWatcher.Stop();
                        _updateWatcher.Dispose();
                    }
                    catch (Exception exc)
                    {
                        Logger.Error(exc);
                    }

                    if (MessageBox.Show(ResourceHelper.UpdateDialog_Message, ResourceHelper.UpdateDialog_Title, MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
                    {
                        Logger.Debug("Disposing resources to be prepared for comming application restart.");
                        Container.Instance.Resolve<MainWindow>().CloseApplication();
                        Container.Dispose();

                        Logger.Info("Starting up installation process.");
                        // start new win application.
                        Process.Start(path);
                    }
                    else
                    {
                        Logger.Info("User canceled update.");
                    }
                }
                catch (Exception exc)
                {
                    Logger.Error(exc);
                }
                finally
                {
                    ExitApplication();
                }
            }
        }

        /// <summary>
        /// Declared async void to fit the subscription callback. An exception from the dialog would
        /// surface on the dispatcher and reach Application_DispatcherUnhandledException.
        /// </summary>
        async void OnShareEvent(ShareMessage msg)
        {
            Logger.DebugFormat("Received Share message - {0}", msg.LocalPath);
            await Container.Resolve<IDialogManager>().ShowShareDialog(null, msg.LocalPath);
        }
        /// <summary>
        /// A shutdown message from the bus ends the application through the same path as other
        /// exits.
        /// </summary>
        void OnShutdownEvent(EmptyMessage msg)
        {
            ExitApplication();
        }
    }
}
