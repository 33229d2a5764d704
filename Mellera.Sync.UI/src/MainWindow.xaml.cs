/*
 * Keeps the sync client's main window hidden in the system tray and routes tray menu actions,
 * balloon notifications and view-model errors to the view model and the dialog manager. The
 * parameterless constructor hides the window. The injecting constructor, outside design time, sets
 * the view model as DataContext and subscribes to its error and notification events and to the
 * balloon click and close events. A notification passes through ShowBalloon, which stores it so a
 * later balloon click can pick the matching action; closing the balloon clears it. Closing the
 * window only hides it to the tray unless CloseApplication has set the shutdown flag first.
 */
using log4net;
using Mellera.Api4.Wrapper.Exceptions;
using Mellera.Sync.BaseResources;
using Mellera.Sync.Common.BaseClasses;
using Mellera.Sync.Common.Helpers;
using Mellera.Sync.Exceptions;
using Mellera.Sync.Messaging.Messages;
using Mellera.Sync.UI.Helpers;
using Mellera.Sync.UI.Managers;
using Mellera.Sync.UI.Utils;
using Mellera.Sync.UI.ViewModels;
using Mellera.Sync.UI.Views;
using System;
using System.Windows;
using System.Windows.Markup;
using System.ComponentModel;
using Magnum.Extensions;
using Hardcodet.Wpf.TaskbarNotification;
using System.Net.Http;

namespace Mellera.Sync.UI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        #region fields
        private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly IDialogManager m_DialogManager;

        /// <summary>
        /// Set only by CloseApplication; while false, Window_Closing cancels every close and hides
        /// the window to the tray instead.
        /// </summary>
        private bool m_ShutDownApplication;

        /// <summary>
        /// Message whose balloon was shown last; the click handler reads it to choose an action and
        /// the close handler resets it to null, in which case a click does nothing.
        /// </summary>
        private NotificationMessage m_CurrentNotificationMessage;
        #endregion

        #region properties
        /// <summary>
        /// Casts DataContext on every read, so it only yields the view model after the injecting
        /// constructor has assigned it outside design time.
        /// </summary>
        MainWindowViewModel ViewModel
        {
            get
            {
                return (MainWindowViewModel)DataContext;
            }
        }
        #endregion

        #region ctor
        public MainWindow()
        {
            InitializeComponent();
            // Makes the settings windows owned by this one, so WPF keeps them above it and closes
            // them together with it.
            accountSettings.Owner = this;
            proxySettings.Owner = this;
            generalSettings.Owner = this;
            //Stop the main window from showing -- assuming our Visibility of our main dialog is set to hidden..
            WindowState = WindowState.Minimized;
            // Together with the minimized state, this hides the window and its taskbar button so
            // the application starts as a tray icon only.
            MinimizeToTray(true);
        }

        /// <summary>
        /// The call to this() runs first, so InitializeComponent and the tray hiding are done
        /// before DataContext is set.
        /// </summary>
        public MainWindow(MainWindowViewModel mainWindowViewModel, IDialogManager dialogManager)
            : this()
        {
            // In the designer no view model, dialog manager or events are wired.
            if (!ExtensionsForDesignTime.IsInDesignTime(this))
            {
                // Makes WPF bindings format numbers and dates with the user's culture instead of
                // the default en-US.
                this.Language = XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.Name);
                this.DataContext = mainWindowViewModel;
                this.m_DialogManager = dialogManager;
                // Must follow the DataContext assignment, because AttachEvents reaches the view
                // model through the ViewModel property.
                AttachEvents();
            }
        }
        #endregion

        #region methods
        private void AttachEvents()
        {
            ViewModel.ViewModelError += ViewModel_ViewModelError;
            ViewModel.OnShowNotification += ViewModel_OnNotification;
            notifyIcon.TrayBalloonTipClicked += new RoutedEventHandler(notifyIcon_TrayBalloonTipClicked);
            notifyIcon.TrayBalloonTipClosed += new RoutedEventHandler(notifyIcon_TrayBalloonTipClosed);
        }

        private void DetachEvents()
        {
            ViewModel.ViewModelError -= ViewModel_ViewModelError;
            ViewModel.OnShowNotification -= ViewModel_OnNotification;
            // Removing a newly created delegate works because delegates compare equal by target
            // and method.
            notifyIcon.TrayBalloonTipClicked -= new RoutedEventHandler(notifyIcon_TrayBalloonTipClicked);
            notifyIcon.TrayBalloonTipClosed -= new RoutedEventHandler(notifyIcon_TrayBalloonTipClosed);
        }

        /// <summary>
        /// Reverses the tray hiding: the window is made visible and put back in the taskbar before
        /// its state is restored and it takes focus.
        /// </summary>
        private void ShowApplication()
        {
            InvalidateMeasure();
            MinimizeToTray(false);
            WindowState = WindowState.Normal;
            Focus();
        }

        /// <summary>
        /// Only toggles visibility, the taskbar button and redraw; it never touches WindowState, so
        /// callers set minimized or normal themselves.
        /// </summary>
        public void MinimizeToTray(bool minimize)
        {
            if (minimize)
            {
                Visibility = Visibility.Hidden;
                ShowInTaskbar = false;
            }
            else
            {
                Visibility = Visibility.Visible;
                ShowInTaskbar = true;
                Show();
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Hides both the window and the tray icon, then closes with the flag set so Window_Closing
        /// lets this close go through.
        /// </summary>
        internal void CloseApplication()
        {
            // Stop main window from showing on close
            Visibility = Visibility.Hidden;
            //tray icon doesn't hide by itself.
            notifyIcon.Visibility = Visibility.Hidden;
            // Must be set before Close, because Close raises the Closing event synchronously and
            // the handler checks this flag.
            m_ShutDownApplication = true;
            Close();
        }

        private void ShowBalloon(NotificationMessage msg)
        {
            // With notifications turned off by the user, nothing is shown and the previously
            // stored message is kept.
            if (!ApplicationHelper.GetShowNotifications())
                return;

            // Any balloon still up is closed before the new message is stored, so the stored
            // message matches the balloon that will be visible.
            notifyIcon.CloseBalloon();
            m_CurrentNotificationMessage = msg;

            // A message type not listed below is still stored but shows no balloon.
            if (msg is SyncFinisedNotificationMessage)
            {
                notifyIcon.ShowBalloonTip(ResourceHelper.NotificationMessageGeneralTitle, ResourceHelper.NotificationMessageText_SyncFinised, BalloonIcon.Info);
            }
            else if (msg is FirstTimeInfoNotificationMessage)
            {
                notifyIcon.ShowBalloonTip(ResourceHelper.NotificationMessageGeneralTitle, ResourceHelper.NotificationMessageText_FirstTimeInfo, BalloonIcon.Info);
            }
            else if (msg is InsufficientStorageNotificationMessage)
            {
                notifyIcon.ShowBalloonTip(ResourceHelper.NotificationMessageGeneralTitle, ResourceHelper.NotificationMessageText_InsufficientStorage, BalloonIcon.Warning);
            }
            else if (msg is TrialEndedNotificationMessage)
            {
                notifyIcon.ShowBalloonTip(ResourceHelper.NotificationMessageGeneralTitle, ResourceHelper.NotificationMessageText_TrialEnded, BalloonIcon.Warning);
            }
            else if (msg is TrialInfoNotificationMessage)
            {
                var daysLeft = ((TrialInfoNotificationMessage)msg).DaysLeft;
                // For example, DaysLeft 5 turns every "%days%" in the resource text into "5".
                notifyIcon.ShowBalloonTip(ResourceHelper.NotificationMessageGeneralTitle, ResourceHelper.NotificationMessageText_TrialInfo.Replace("%days%", daysLeft.ToString()), BalloonIcon.Warning);
            }
        }

        /// <summary>
        /// Picks the action from the stored message: sync finished opens the home folder, storage
        /// and trial messages open account management, and first-time info or null does nothing.
        /// </summary>
        private async void notifyIcon_TrayBalloonTipClicked(object sender, RoutedEventArgs e)
        {
            if (m_CurrentNotificationMessage is SyncFinisedNotificationMessage)
            {
                await ViewModel.OpenHomeFolderImplementation();
            }
            else if (m_CurrentNotificationMessage is InsufficientStorageNotificationMessage)
            {
                await ViewModel.ManageAccountImplementation();
            }
            else if (m_CurrentNotificationMessage is TrialInfoNotificationMessage)
            {
                await ViewModel.ManageAccountImplementation();
            }
            else if (m_CurrentNotificationMessage is TrialEndedNotificationMessage)
            {
                await ViewModel.ManageAccountImplementation();
            }
        }

        private void notifyIcon_TrayBalloonTipClosed(object sender, RoutedEventArgs e)
        {
            // After this, a late click finds null and takes no action.
            m_CurrentNotificationMessage = null;
        }
        #endregion

        #region events
        #region MainWindow
        /// <summary>
        /// Shows the tray icon, waits for the view model to load and only then runs the first-time
        /// tour; an exception from loading leaves this handler before the tour.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            notifyIcon.Visibility = Visibility.Visible;

            await ViewModel.LoadViewModelData();

            ShowFirstTimeInfo();
        }

        private void ShowFirstTimeInfo()
        {
            if (!ApplicationHelper.GetIsFirstTimeInfoShown())
            {
                // ShowDialog blocks until the tour window is closed, so the notification and the
                // stored flag below only happen after the user closes it.
                Common.Ioc.Container.Resolve<Tour>().ShowDialog();
                //notify this to ViewModel only after displaying it, so user does not miss it and it will be displayed last on tray notification
                ViewModel.ShowFirstTimeInfoNotificationMessage();
                //set this to true only after displaying it so that it will show next time
                ApplicationHelper.SetIsFirstTimeInfoShown(true);
            }
        }

        /// <summary>
        /// Unless shutdown was requested through CloseApplication, a close request becomes minimize
        /// and hide to tray.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!m_ShutDownApplication)
            {
                //canceling closing
                //it's too fast to open hide again, but ok for minimizing to tray non the less - fix by acting only after animation is done
                WindowState = WindowState.Minimized;
                WpfHelper.DelayAction(() => MinimizeToTray(true), 400.Milliseconds());
                // Cancelling keeps this window alive, so the tray icon and a later ShowApplication
                // keep working.
                e.Cancel = true;
                return;
            }
        }
        #endregion
        #region Context Menu
        private async void ctxOpenHomeFolder_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.OpenHomeFolderImplementation();
        }

        private async void ctxOpenTeamFolder_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.OpenTeamFolderImplementation();
        }

        private void ctxExit_Click(object sender, RoutedEventArgs e)
        {
            // Only a Yes answer exits; any other answer leaves the application running in the
            // tray.
            if (MessageBox.Show(this, ResourceHelper.MainWindow_ExitDialog_Message, ResourceHelper.MainWindow_ExitDialog_Title, MessageBoxButton.YesNo, MessageBoxImage.Asterisk) ==  MessageBoxResult.Yes)   
            {
                App.ExitApplication();
            }
        }

        private void ctxSettings_Click(object sender, RoutedEventArgs e)
        {
            // The settings entry only brings the main window back from the tray.
            ShowApplication();
        }

        private async void ctxPause_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.PauseImplementation();
        }

        private async void ctxResume_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.ResumeImplementation();
        }

        private async void ctxHelp_Click(object sender, RoutedEventArgs e)
        {
            // Failures launching the support URL are logged and go no further.
            try
            {
                await ViewModel.LaunchSupportUrlImplementationAsync();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return;
            }
        }

        private async void ctxManageAccount_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.ManageAccountImplementation();
        }

        private async void ctxBrowseWeb_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.BrowseWebImplementation();
        }

        private void ctxRefresh_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ViewModel.RefreshSyncManagerImplementation();
        }

        private void ctxRecent_Click(object sender, RoutedEventArgs e)
        {
            // Passes this window as owner of the activity log dialog.
            m_DialogManager.ShowActivityLogDialog(this);
        }
        #endregion

        #region Other
        /// <summary>
        /// Unwraps an AggregateException, then sorts by type and status code: connection, server
        /// and similar codes show nothing, Unauthorized opens the login dialog, InsufficientStorage
        /// shows an error only for non-trial subscriptions, HttpRequestException is ignored, and
        /// anything else is shown. An exception thrown while doing this is logged and handed to the
        /// current state's OnSyncError.
        /// </summary>
        private async void ViewModel_ViewModelError(object sender, ViewModelErrorEventArgs e)
        {
            Exception outerEx = null;

            try
            {
                var ex = e.ViewModelException;
                // GetBaseException walks down to the innermost exception, so an AggregateException
                // around a single SyncEngineException yields that SyncEngineException; with
                // several inner exceptions it stays an AggregateException and reaches the last
                // branch.
                if (ex is AggregateException)
                    ex = ex.GetBaseException();

                if (ex is SyncEngineException)
                {
                    var syncEngineException = (SyncEngineException)ex;

                    switch (syncEngineException.StatusCode)
                    {
                        // These codes show no dialog and do not reach OnSyncError either.
                        case Sync.Exceptions.StatusCode.Unhandled:
                        case Sync.Exceptions.StatusCode.ConnectionError:
                        case Sync.Exceptions.StatusCode.InternalServerError:
                            {

                                break;
                            }
                        case Sync.Exceptions.StatusCode.Unauthorized:
                            {
                                try
                                {
                                    //We are not signed in..

                                    //display the log in dialog
                                    string username = ApplicationHelper.GetUsername();
                                    // A true result resumes sync and false exits the application;
                                    // any other result leaves things unchanged.
                                    var resumeSync = await m_DialogManager.ShowLoginDialog(this, username, null);
                                    if (resumeSync == true)
                                    {
                                        await ViewModel.ResumeImplementation();
                                    }
                                    else if (resumeSync == false)
                                    {
                                        App.ExitApplication();
                                    }
                                }
                                catch (Exception exc)
                                {
                                    // Login failures are logged and shown here, so they never
                                    // reach the outer catch or OnSyncError.
                                    Logger.Error(exc);
                                    m_DialogManager.ShowErrorMessage(this, exc);
                                }

                                break;
                            }
                        case Sync.Exceptions.StatusCode.InsufficientStorage:
                            {
                                // For a trial subscription the dialog is skipped; a null
                                // Subscription would throw here and end up in the outer catch.
                                if (!ViewModel.Subscription.IsTrial)
                                {
                                    m_DialogManager.ShowErrorMessage(this, syncEngineException);
                                }
                                break;
                            }
                        default:
                            {
                                m_DialogManager.ShowErrorMessage(this, syncEngineException);
                                break;
                            }
                    }
                }
                else if (ex is ApiException)
                {
                    var apiException = ex as ApiException;

                    switch (apiException.StatusCode)
                    {
                        case Api4.Wrapper.Exceptions.StatusCode.ConnectionError:
                        case Api4.Wrapper.Exceptions.StatusCode.InternalServerError:
                        case Api4.Wrapper.Exceptions.StatusCode.FileNotFound:
                        case Api4.Wrapper.Exceptions.StatusCode.FileLocked:
                            {

                                break;
                            }
                        // Same login flow as the sync-engine Unauthorized case.
                        case Api4.Wrapper.Exceptions.StatusCode.Unauthorized:
                            {
                                try
                                {
                                    //We are not signed in..

                                    //display the log in dialog
                                    string username = ApplicationHelper.GetUsername();
                                    var resumeSync = await m_DialogManager.ShowLoginDialog(this, username, null);
                                    if (resumeSync == true)
                                    {
                                        await ViewModel.ResumeImplementation();
                                    }
                                    else if (resumeSync == false)
                                    {
                                        App.ExitApplication();
                                    }
                                }
                                catch (Exception exc)
                                {
                                    Logger.Error(exc);
                                    m_DialogManager.ShowErrorMessage(this, exc);
                                }

                                break;
                            }
                        default:
                            {
                                m_DialogManager.ShowErrorMessage(this, apiException);
                                break;
                            }
                    }

                }
                else if (ex is HttpRequestException)
                {
                }
                else
                {
                    // Shows the original exception, still wrapped when it was an
                    // AggregateException.
                    m_DialogManager.ShowErrorMessage(this, e.ViewModelException);
                }

            }
            catch (Exception exception)
            {
                Logger.Error(exception);
                outerEx = exception;
            }

            // Only reached when the handling above threw; OnSyncError receives that new exception,
            // not the view model's original one.
            if (outerEx != null)
            {
                //This will call the error message on a seperate method so that this method goes back to the one it was called from..
                ViewModel.CurrentState.OnSyncError(outerEx);
            }

        }
        void ViewModel_OnNotification(object sender, NotificationMessage msg)
        {
            ShowBalloon(msg);
        }

        /// <summary>
        /// Refreshes account info each time the tray menu opens; a failure only goes to the debug
        /// log and the menu stays usable.
        /// </summary>
        private async void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            try
            {
                await ViewModel.UpdateAccountInfo();
            }
            catch (Exception ex)
            {
                Logger.Debug("Failed to update account info", ex);
            }
        }
        #endregion
        #endregion
    }
}
