/*
 * Backs the main window of the sync client by connecting the sync manager, the message bus, and
 * the settings and user services to bindable properties and command handlers. Sync-related
 * reactions are delegated to a swappable MainViewModelState object. The dependency constructor
 * only stores its arguments; LoadViewModelData must run next, because it creates the dispatcher
 * fiber, the starting state, the bus subscriptions and the restart timer that the other members
 * rely on. Bus messages are delivered on that fiber and mostly forwarded to CurrentState. User
 * actions mostly report through OnViewModelWorking, then OnViewModelSaved or OnViewModelError,
 * then OnViewModelWorkCompleted.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using log4net;
using Magnum.Extensions;
using Retlang.Core;
using Retlang.Fibers;
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Services;
using Mellera.Sync.Common.BaseClasses;
using Mellera.Sync.Common.Entities;
using Mellera.Sync.Common.Extensions;
using Mellera.Sync.Common.Helpers;
using Mellera.Sync.Exceptions;
using Mellera.Sync.Interfaces;
using Mellera.Sync.Messaging;
using Mellera.Sync.Messaging.Messages;
using Mellera.Sync.UI.Helpers;
using Mellera.Sync.UI.Utils;
using Mellera.Sync.UI.ViewModels.MainViewModelStates;

namespace Mellera.Sync.UI.ViewModels
{
    public class MainWindowViewModel : ViewModelBase, IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Default delay of the one-shot restart timer, used by StartRestartTimer() without an
        /// argument: 15 minutes is 900,000 ms.
        /// </summary>
        private static readonly TimeSpan PauseInterval = 15.Minutes();
        /// <summary>
        /// Gap between trial checks; ShowTrialNotification reschedules itself on the fiber with
        /// this value, 86,400,000 ms.
        /// </summary>
        private static readonly TimeSpan CheckTrialInterval = 24.Hours();
        #region Public Properties

        #region Respective commands

        public ICommand OpenHomeFolder { get; private set; }

        #endregion

        #region Window viewmodels

        public AccountSettingsViewModel AccountSettingsViewModel { get; private set; }

        public GeneralSettingsViewModel GeneralSettingsViewModel { get; private set; }

        public ProxySettingsViewModel ProxySettingsViewModel { get; private set; }

        #endregion

        #region State

        private MainViewModelState m_CurrentState;

        /// <summary>
        /// The setter raises PropertyChanging before the swap and PropertyChanged after it, so
        /// listeners can read the old state object and then the new one.
        /// </summary>
        public MainViewModelState CurrentState
        {
            get => this.m_CurrentState;
            set
            {
                RaisePropertyChanging(() => this.CurrentState);
                this.m_CurrentState = value;
                RaisePropertyChanged(() => this.CurrentState);
            }
        }

        #endregion

        #region SyncInfo

        private ISyncFolder m_TeamSyncFolder;

        public ISyncFolder TeamSyncFolder
        {
            get => m_TeamSyncFolder;
            set
            {
                m_TeamSyncFolder = value;
                RaisePropertyChanged(() => TeamSyncFolder);
            }
        }

        #endregion

        #region AccountInfo

        private UserStorage m_UserStorage;

        public UserStorage UserStorage
        {
            get => m_UserStorage;
            set
            {
                this.m_UserStorage = value;
                this.RaisePropertyChanged(() => this.UserStorage);
            }
        }

        private Subscription m_Subscription;

        public Subscription Subscription
        {
            get => m_Subscription;
            set
            {
                this.m_Subscription = value;
                this.RaisePropertyChanged(() => this.Subscription);
            }
        }

        private User m_User;

        public User User
        {
            get => m_User;
            set
            {
                this.m_User = value;
                this.RaisePropertyChanged(() => this.User);
            }
        }

        #endregion

        #region Settings

        /// <summary>
        /// Set only by the dependency constructor; it stays null after the design-time constructor.
        /// </summary>
        internal ISyncManager SyncManager { get; private set; }

        #endregion

        /// <summary>
        /// Custom accessors pass handlers through to the private m_ShowOnNotification event, which
        /// OnNotificationMessage raises for each notification arriving from the bus.
        /// </summary>
        public event ShowNotificationEventHandler OnShowNotification
        {
            add { m_ShowOnNotification += value; }
            remove { m_ShowOnNotification -= value; }
        }

        #endregion

        #region Ctor and Dtor

        // Instantiates only for design time
        public MainWindowViewModel()
        {
            // Any use outside the designer throws ArgumentException, so runtime code has to go
            // through the dependency-taking constructor.
            if (!this.IsInDesignTime())
            {
                throw new ArgumentException("Design time ctor used out of design time.");
            }
            this.LoadDesignTimeData();
        }

        /// <summary>
        /// Throws ArgumentNullException for the first null argument, checked in parameter order.
        /// Otherwise it only stores the dependencies and builds the command; nothing starts until
        /// LoadViewModelData.
        /// </summary>
        public MainWindowViewModel(GeneralSettingsViewModel generalSettingsViewModel,
            AccountSettingsViewModel accountSettingsViewModel, ProxySettingsViewModel proxySettingsViewModel,
            ISyncManager syncManager, IMessageBus messageBus, ISettingsService settingsService,
            IInternalClientService intetnalClientService, IUsersService userService)
        {
            if (generalSettingsViewModel == null)
            {
                throw new ArgumentNullException("generalSettingsViewModel");
            }
            if (accountSettingsViewModel == null)
            {
                throw new ArgumentNullException("accountSettingsViewModel");
            }
            if (proxySettingsViewModel == null)
            {
                throw new ArgumentNullException("proxySettingsViewModel");
            }
            if (syncManager == null)
            {
                throw new ArgumentNullException("syncManager");
            }
            if (messageBus == null)
            {
                throw new ArgumentNullException("messageBus");
            }
            if (settingsService == null)
            {
                throw new ArgumentNullException("settingsService");
            }
            if (intetnalClientService == null)
            {
                throw new ArgumentNullException("intetnalClientService");
            }
            if (userService == null)
            {
                throw new ArgumentNullException("userService");
            }

            this.GeneralSettingsViewModel = generalSettingsViewModel;
            this.AccountSettingsViewModel = accountSettingsViewModel;
            this.ProxySettingsViewModel = proxySettingsViewModel;
            this.SyncManager = syncManager;
            this.m_MessageBus = messageBus;
            this.m_SettingsService = settingsService;
            this.m_InternalClientService = intetnalClientService;
            this.m_UserService = userService;

            // Setup Commands
            this.OpenHomeFolder = new OpenHomeFolderCommand(this);
        }

        #endregion

        /// <summary>
        /// Must be awaited once after construction. The fiber has to exist before the Starting
        /// state and the subscriptions that take it. SyncManager is initialized before its team
        /// folder is read, and the child view models load before the account is fetched. Failures
        /// in the account, start or support-URL steps go both to the current state and to the error
        /// notification. The trial check starts whether or not those steps failed.
        /// </summary>
        internal async Task LoadViewModelData()
        {
            // Remember the Main Thread Fiber
            this.m_Fiber = new DispatcherFiber(Application.Current.Dispatcher);
            this.m_Fiber.Start();

            this.CurrentState = new Starting(this, this.m_MessageBus, this.m_Fiber);

            ProxyHelper.ApplySettings(ApplicationHelper.GetProxySettings());

            this.SyncManager.Initialize();

            // Register to receive MessageBus events
            this.m_MessageBus.OnNotification.Subscribe(this.m_Fiber, this.OnNotificationMessage);
            this.m_MessageBus.OnStatusChanged.Subscribe(this.m_Fiber, this.OnStatusChanged);
            // Progress messages are collected and delivered as a list once per 1000 ms interval
            // rather than one by one, which is why OnProgressChanged takes an IList.
            this.m_MessageBus.OnProgressChanged.SubscribeToBatch(this.m_Fiber, this.OnProgressChanged, 1000);
            this.m_MessageBus.OnUnlink.Subscribe(this.m_Fiber, this.OnUnlink);
            this.m_MessageBus.OnNetworkConnectionUp.Subscribe(this.m_Fiber, this.OnNetworkConnectionUp);
            this.m_MessageBus.OnNetworkConnectionDown.Subscribe(this.m_Fiber, this.OnNetworkConnectionDown);
            this.m_MessageBus.OnSyncEnded.Subscribe(this.m_Fiber, this.OnSyncEnded);

            // AutoReset false makes the timer fire once per Start. StopRestartTimer and
            // StartRestartTimer dereference this field, so they only work after this point has
            // been reached.
            m_RestartTimer = new Timer();
            m_RestartTimer.Interval = PauseInterval.TotalMilliseconds;
            m_RestartTimer.Elapsed += m_RestartTimer_Elapsed;
            m_RestartTimer.AutoReset = false;

            this.TeamSyncFolder = this.SyncManager.GetTeamSyncFolder();

            await this.GeneralSettingsViewModel.LoadViewModelData();
            await this.AccountSettingsViewModel.LoadViewModelData();
            await this.ProxySettingsViewModel.LoadViewModelData();

            try
            {
                await this.UpdateAccountInfo();

                Logger.Info(string.Format("Found token for user {0} (ID: {1}) in databas", User.Username, User.Id));

                // Start runs on a thread-pool task so the dispatcher is not blocked; awaiting the
                // task rethrows its exceptions into the catch below.
                await Task.Factory.StartNew(() => this.SyncManager.Start());

                // Called here only to refresh the locally stored support URL; the returned value
                // is ignored.
                await GetSupportUrl();
            }
            catch (Exception ex)
            {
                this.CurrentState.OnSyncError(ex);
                this.OnViewModelError(ex);
            }

            // Not awaited: the method is async void and keeps rescheduling itself on the fiber.
            this.ShowTrialNotification();
        }

        #region Commands

        /// <summary>
        /// GetHomeSyncFolder runs synchronously; Task.FromResult only wraps its result. A null
        /// folder makes the LocalPath access throw, which is reported through OnViewModelError, and
        /// OnViewModelWorkCompleted runs in every case.
        /// </summary>
        internal async Task OpenHomeFolderImplementation()
        {
            try
            {
                this.OnViewModelWorking();
                var homeFolder = await Task.FromResult(this.SyncManager.GetHomeSyncFolder());
                ApplicationHelper.OpenDirectory(homeFolder.LocalPath);
                this.OnViewModelSaved();
            }
            catch (Exception ex)
            {
                this.OnViewModelError(ex);
            }
            finally
            {
                this.OnViewModelWorkCompleted();
            }
        }

        /// <summary>
        /// Same flow as OpenHomeFolderImplementation, but for the team folder, which is fetched
        /// again from the sync manager instead of being read from TeamSyncFolder.
        /// </summary>
        internal async Task OpenTeamFolderImplementation()
        {
            try
            {
                this.OnViewModelWorking();
                var syncFolder = await Task.FromResult(this.SyncManager.GetTeamSyncFolder());
                ApplicationHelper.OpenDirectory(syncFolder.LocalPath);
                this.OnViewModelSaved();
            }
            catch (Exception ex)
            {
                this.OnViewModelError(ex);
            }
            finally
            {
                this.OnViewModelWorkCompleted();
            }
        }

        /// <summary>
        /// Every failure is reported through OnViewModelError. Only a SyncEngineException is also
        /// passed to the current state's OnSyncError, and that happens after the catch block has
        /// finished.
        /// </summary>
        internal async Task PauseImplementation()
        {
            SyncEngineException seex = null;
            try
            {
                await this.CurrentState.OnPause();
            }
            catch (Exception ex)
            {
                if (ex is SyncEngineException)
                {
                    seex = (SyncEngineException)ex;
                }
                this.OnViewModelError(ex);
            }
            if (null != seex)
            {
                this.CurrentState.OnSyncError(seex);
            }
        }

        /// <summary>
        /// Called from the UI and from the restart timer; unlike PauseImplementation, every failure
        /// reaches the state's OnSyncError exactly once, either in the catch or after it.
        /// </summary>
        internal async Task ResumeImplementation()
        {
            SyncEngineException seex = null;
            try
            {
                await this.CurrentState.OnResume();
            }
            catch (Exception ex)
            {
                // An engine exception goes to the state once, below; any other goes now.
                if (ex is SyncEngineException)
                {
                    seex = (SyncEngineException)ex;
                }
                else
                {
                    this.CurrentState.OnSyncError(ex);
                }
                this.OnViewModelError(ex);
            }
            if (null != seex)
            {
                this.CurrentState.OnSyncError(seex);
            }
        }

        /// <summary>
        /// Launches the account page URL obtained from the settings service; success raises no
        /// OnViewModelSaved, only the final WorkCompleted.
        /// </summary>
        internal async Task ManageAccountImplementation()
        {
            try
            {
                this.OnViewModelWorking();
                var urls = await m_SettingsService.GetWebUrlsAsync();

                ApplicationHelper.LaunchUrl(urls.AccountUrl);
            }
            catch (Exception ex)
            {
                this.OnViewModelError(ex);
            }
            finally
            {
                this.OnViewModelWorkCompleted();
            }
        }

        /// <summary>
        /// GetSupportUrl falls back to the stored URL when the service call fails, so a service
        /// failure alone does not stop the launch.
        /// </summary>
        internal async Task LaunchSupportUrlImplementationAsync()
        {
            try
            {
                this.OnViewModelWorking();
                var supportUrl = await GetSupportUrl();
                ApplicationHelper.LaunchUrl(supportUrl);
            }
            catch (Exception ex)
            {
                this.OnViewModelError(ex);
            }
            finally
            {
                this.OnViewModelWorkCompleted();
            }
        }

        /// <summary>
        /// DoSync is called synchronously on the caller's thread; only exceptions thrown directly
        /// by that call are caught here.
        /// </summary>
        internal void RefreshSyncManagerImplementation()
        {
            try
            {
                this.OnViewModelWorking();
                this.SyncManager.DoSync();
            }
            catch (Exception ex)
            {
                this.OnViewModelError(ex);
            }
            finally
            {
                this.OnViewModelWorkCompleted();
            }
        }

        /// <summary>
        /// Same pattern as ManageAccountImplementation, launching FilesUrl instead of AccountUrl.
        /// </summary>
        internal async Task BrowseWebImplementation()
        {
            try
            {
                this.OnViewModelWorking();
                var urls = await m_SettingsService.GetWebUrlsAsync();
                ApplicationHelper.LaunchUrl(urls.FilesUrl);
            }
            catch (Exception ex)
            {
                this.OnViewModelError(ex);
            }
            finally
            {
                this.OnViewModelWorkCompleted();
            }
        }

        #endregion

        internal void StopRestartTimer()
        {
            m_RestartTimer.Stop();
        }

        /// <summary>
        /// Interval is set before Start, so each call restarts the countdown from the given
        /// timeout; with AutoReset off, Elapsed then calls ResumeImplementation once. A 5-minute
        /// timeout, for example, sets 300,000 ms.
        /// </summary>
        internal void StartRestartTimer(TimeSpan timeout)
        {
            m_RestartTimer.Interval = timeout.TotalMilliseconds;
            m_RestartTimer.Start();
        }

        internal void StartRestartTimer()
        {
            StartRestartTimer(PauseInterval);
        }

        /// <summary>
        /// The three requests run one after another, and the properties are assigned only after all
        /// of them succeed. A failure in any request leaves User, UserStorage and Subscription
        /// unchanged and propagates to the caller.
        /// </summary>
        internal async Task UpdateAccountInfo()
        {
            var user = await m_UserService.GetMeAsync();
            var userStorage = await m_SettingsService.GetStorageAsync();
            var subscription = await m_SettingsService.GetSubscriptionAsync();

            this.User = user;
            this.UserStorage = userStorage;
            this.Subscription = subscription;
        }

        internal void ShowFirstTimeInfoNotificationMessage()
        {
            // Publishes on the bus instead of raising the event directly, so the message reaches
            // OnNotificationMessage through the fiber like any other notification.
            this.m_MessageBus.OnNotification.Publish(new FirstTimeInfoNotificationMessage());
        }

        /// <summary>
        /// Application settings are deleted before UnlinkAsync, so they are gone even if unlinking
        /// fails. App.RestartApp runs after the finally block on both success and failure.
        /// </summary>
        internal async Task UnlinkAccountAsync()
        {
            try
            {
                this.OnViewModelWorking();

                ApplicationHelper.DeleteApplicationSettings();

                await this.SyncManager.UnlinkAsync();

                this.OnViewModelSaved();
            }
            catch (Exception ex)
            {
                this.OnViewModelError(ex);
            }
            finally
            {
                this.OnViewModelWorkCompleted();
            }

            // Restart the application
            App.RestartApp();
        }

        #region Private methods

        /// <summary>
        /// Being async void, its own catch is the only handler, and errors are just logged. It
        /// returns early for non-trial or expired subscriptions. Otherwise it publishes a reminder
        /// when 30 or fewer days remain: 12 days left publishes TrialInfoNotificationMessage(12),
        /// while 45 publishes nothing. The finally block reschedules the method in every case, the
        /// early return included, so the check repeats daily.
        /// </summary>
        private async void ShowTrialNotification()
        {
            try
            {
                var subscription = await m_SettingsService.GetSubscriptionAsync();

                if (!subscription.IsTrial || subscription.HasExpired())
                {
                    return;
                }
                var daysLeft = subscription.DaysLeft();
                if (daysLeft <= 30)
                {
                    m_MessageBus.OnNotification.Publish(new TrialInfoNotificationMessage(daysLeft));
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            finally
            {
                //Wait 24h
                m_Fiber.Schedule(ShowTrialNotification, (long)CheckTrialInterval.TotalMilliseconds);
            }
        }

        /// <summary>
        /// True only when the stored account id differs from Guid.Empty and the sync manager
        /// returns a non-null home folder.
        /// </summary>
        internal bool HasValidConfiguration()
        {
            var accountId = ApplicationHelper.GetAccountId();
            var homeFolder = this.SyncManager.GetHomeSyncFolder();

            return ((accountId != Guid.Empty) && (null != homeFolder));
        }

        /// <summary>
        /// Starts from the locally stored URL and replaces and persists it when the service returns
        /// a different one. Any failure is logged and the stored value is returned, so callers get
        /// the last known URL.
        /// </summary>
        private async Task<string> GetSupportUrl()
        {
            var supportUrl = ApplicationHelper.GetSupportUrl();
            try
            {
                var newSupportUrl = (await m_SettingsService.GetWebUrlsAsync()).SupportUrl;
                if (supportUrl != newSupportUrl)
                {
                    supportUrl = newSupportUrl;
                    ApplicationHelper.SetSupportUrl(supportUrl);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return supportUrl;
        }

        #region Design-Time Data

        /// <summary>
        /// Gives the designer parameterless child view models to bind to.
        /// </summary>
        private void LoadDesignTimeData()
        {
            if (this.IsInDesignTime())
            {
                this.GeneralSettingsViewModel = new GeneralSettingsViewModel();
                this.AccountSettingsViewModel = new AccountSettingsViewModel();
                this.ProxySettingsViewModel = new ProxySettingsViewModel();
            }
        }

        #endregion

        #endregion

        #region Event callers

        private readonly IMessageBus m_MessageBus;
        private readonly ISettingsService m_SettingsService;
        private readonly IInternalClientService m_InternalClientService;
        private readonly IUsersService m_UserService;

        private IFiber m_Fiber;
        private Timer m_RestartTimer;
        private event ShowNotificationEventHandler m_ShowOnNotification;

        /// <summary>
        /// Runs on the fiber and forwards the message to the handlers attached through
        /// OnShowNotification.
        /// </summary>
        private void OnNotificationMessage(NotificationMessage msg)
        {
            m_ShowOnNotification(this, msg);
        }

        /// <summary>
        /// These async void handlers run on the fiber and hand each bus event to whichever state
        /// object is current when the event is delivered.
        /// </summary>
        private async void OnNetworkConnectionDown(EmptyMessage obj)
        {
            await this.CurrentState.OnNetworkConnectionDown();
        }

        private async void OnNetworkConnectionUp(EmptyMessage obj)
        {
            await this.CurrentState.OnNetworkConnectionUp();
        }

        private async void OnStatusChanged(SyncStateChangedMessage msg)
        {
            await this.CurrentState.OnSyncServerStatusChanged(msg);
        }

        private async void OnProgressChanged(IList<ProgressChangedMessage> msg)
        {
            await this.CurrentState.OnProgressChanged(msg);
        }

        /// <summary>
        /// An unlink request from the bus ends in an application restart via UnlinkAccountAsync.
        /// </summary>
        private async void OnUnlink(EmptyMessage msg)
        {
            await this.UnlinkAccountAsync();
        }

        /// <summary>
        /// A sync that ended with an exception is reported to the state and as a view model error.
        /// A clean sync publishes a finished notification only when remote updates arrived;
        /// otherwise nothing happens.
        /// </summary>
        private void OnSyncEnded(SyncEndedMessage msg)
        {
            if (msg.Exception != null)
            {
                this.CurrentState.OnSyncError(msg.Exception);
                this.OnViewModelError(msg.Exception);
            }
            else if (msg.HasRemoteUpdates)
            {
                this.m_MessageBus.OnNotification.Publish(new SyncFinisedNotificationMessage());
            }
        }

        /// <summary>
        /// Fires once after the timeout given to StartRestartTimer and resumes syncing through the
        /// same path as the UI command.
        /// </summary>
        private async void m_RestartTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            await ResumeImplementation();
        }
        #endregion

        #region Dispose Pattern
        /// <summary>
        /// The finalizer releases only the fiber and the timer; Dispose suppresses it after
        /// cleaning up, so cleanup normally runs once.
        /// </summary>
        ~MainWindowViewModel()
        {
            Cleanup();
        }

        /// <summary>
        /// Swallows any exception, so cleanup cannot throw out of Dispose or the finalizer.
        /// </summary>
        private void Cleanup()
        {
            try
            {
                if (this.m_Fiber != null)
                {
                    this.m_Fiber.Dispose();
                }
                if (m_RestartTimer != null)
                {
                    m_RestartTimer.Dispose();
                }
            }
            catch
            {
            }
        }

        private bool m_Disposed = false;
        /// <summary>
        /// The getter takes the same instance lock as Dispose, so its read of the flag cannot
        /// interleave with a running Dispose.
        /// </summary>
        private bool Disposed
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get => this.m_Disposed;
        }

        /// <summary>
        /// Synchronized locks on the instance, so concurrent calls run one at a time and only the
        /// first performs cleanup and sets the flag.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Dispose()
        {
            if (!m_Disposed)
            {
                //Cleanup
                Cleanup();

                this.m_Disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        #endregion

        /// <summary>
        /// Re-raises CanExecuteChanged on every PropertyChanged of the view model, although
        /// CanExecute only checks that the view model reference is non-null.
        /// </summary>
        private class OpenHomeFolderCommand : ICommand
        {
            private readonly MainWindowViewModel m_ViewModel;

            public OpenHomeFolderCommand(MainWindowViewModel viewModel)
            {
                this.m_ViewModel = viewModel;
                this.m_ViewModel.PropertyChanged +=
                    (s, e) =>
                    {
                        if (this.CanExecuteChanged != null) this.CanExecuteChanged(this, EventArgs.Empty);
                    };
            }

            public bool CanExecute(object parameter)
            {
                return (this.m_ViewModel != null);
            }

            public event EventHandler CanExecuteChanged;

            /// <summary>
            /// OpenHomeFolderImplementation catches its own exceptions, so this async void method
            /// does not rethrow them.
            /// </summary>
            public async void Execute(object parameter)
            {
                await m_ViewModel.OpenHomeFolderImplementation();
            }
        }
    }
}
