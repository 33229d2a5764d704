/*
 * Backs a settings screen where the auto-start, debug-mode and notification toggles are written to
 * ApplicationHelper as soon as they change. The upload and download limits are edited as text and
 * saved only when their apply command runs. LoadViewModelData must run first: it reads the stored
 * values and records them as the current limits, which the apply commands compare against to
 * decide whether they are enabled. Each command is a nested ICommand that holds the view model,
 * re-raises CanExecuteChanged on every PropertyChanged event, and hands Execute to a private
 * implementation method. Those methods bracket their work with ViewModelBase's OnViewModelWorking,
 * OnViewModelError and OnViewModelWorkCompleted.
 */
using Mellera.Sync.BaseResources;
using Mellera.Sync.Common.BaseClasses;
using Mellera.Sync.Common.Helpers;
using Common.Logging;
using Mellera.Sync.Interfaces;
using Mellera.Sync.UI.Utils;
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Mellera.Api4.Wrapper.Services;
using LogManager = Common.Logging.LogManager;

namespace Mellera.Sync.UI.ViewModels
{
    public class GeneralSettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// This is the key CreateLogFileImplementation passes to OnViewModelCreated after the
        /// support file has been written.
        /// </summary>
        public const string Logfilecreated = "logfilecreated";
        /// <summary>
        /// The apply methods clamp a parsed limit into this range, but 0 passes through untouched.
        /// For example, 20 becomes 50, 0 stays 0, and 1200000 becomes 999999.
        /// </summary>
        private const int MinUploadSpeedLimit = 50;
        private const int MaxUploadSpeedLimit = 999999;

        private const int MinDownloadSpeedLimit = 50;
        private const int MaxDownloadSpeedLimit = 999999;

        /// <summary>
        /// Holds the text being edited. It can be any string until an apply command parses it.
        /// </summary>
        private string m_UploadLimit;
        private string m_DownloadLimit;
        private readonly ISyncManager m_SyncManager;
        private readonly ISettingsService m_SettingsService;
        private bool m_DebugMode;
        private bool m_ShowNotifications;
        private bool m_AutoStart;
        /// <summary>
        /// Holds the last loaded or applied limit as text. When the edited text equals it, the
        /// matching apply command is disabled.
        /// </summary>
        private string m_CurrentUploadLimit;
        private string m_CurrentDownloadLimit;

        public System.Windows.Input.ICommand ApplyUploadLimit { get; private set; }
        public System.Windows.Input.ICommand ApplyDownloadLimit { get; private set; }

        public System.Windows.Input.ICommand CreateLogFile { get; private set; }
        public System.Windows.Input.ICommand LaunchWebsite { get; private set; }

        /// <summary>
        /// Enabled only when the edited upload text is non-null, differs from the last applied
        /// text, and parses as an Int32.
        /// </summary>
        private class ApplyUploadLimitCommand : System.Windows.Input.ICommand
        {
            private readonly GeneralSettingsViewModel m_ViewModel;

            public ApplyUploadLimitCommand(GeneralSettingsViewModel viewModel)
            {
                m_ViewModel = viewModel;
                // Listens to every property change, so each edit of UploadLimit makes the UI query
                // CanExecute again.
                m_ViewModel.PropertyChanged += (s, e) =>
                {
                    if (CanExecuteChanged != null)
                        CanExecuteChanged(this, EventArgs.Empty);
                };
            }

            public bool CanExecute(object parameter)
            {
                if (null == m_ViewModel || m_ViewModel.UploadLimit == null)
                    return false;

                // The comparison is on strings, so "0100" against a stored "100" counts as a
                // change and enables the command.
                if (m_ViewModel.UploadLimit == m_ViewModel.m_CurrentUploadLimit)
                    return false;

                int value;
                // TryParse rejects empty text, non-digits and values outside the Int32 range.
                // Negative numbers pass here and are raised to the minimum when applied; for
                // example, -5 becomes 50.
                if (!Int32.TryParse(m_ViewModel.UploadLimit, out value))
                    return false;

                return true;
            }

            public event EventHandler CanExecuteChanged;

            public void Execute(object parameter)
            {
                m_ViewModel.ApplyUploadLimitImplementation();
            }
        }

        /// <summary>
        /// Works like ApplyUploadLimitCommand, but uses DownloadLimit and its current value.
        /// </summary>
        private class ApplyDownloadLimitCommand : System.Windows.Input.ICommand
        {
            private readonly GeneralSettingsViewModel m_ViewModel;

            public ApplyDownloadLimitCommand(GeneralSettingsViewModel viewModel)
            {
                m_ViewModel = viewModel;
                m_ViewModel.PropertyChanged += (s, e) =>
                {
                    if (CanExecuteChanged != null)
                        CanExecuteChanged(this, EventArgs.Empty);
                };
            }

            public bool CanExecute(object parameter)
            {
                if (null == m_ViewModel || m_ViewModel.DownloadLimit == null)
                    return false;

                if (m_ViewModel.DownloadLimit == m_ViewModel.m_CurrentDownloadLimit)
                    return false;

                int value;
                if (!Int32.TryParse(m_ViewModel.DownloadLimit, out value))
                    return false;

                return true;
            }

            public event EventHandler CanExecuteChanged;

            public void Execute(object parameter)
            {
                m_ViewModel.ApplyDownloadLimitImplementation();
            }
        }

        /// <summary>
        /// Always enabled once built with a view model. It re-raises CanExecuteChanged on each
        /// property change only for consistency with the other commands.
        /// </summary>
        private class CreateLogFileCommand : System.Windows.Input.ICommand
        {
            private readonly GeneralSettingsViewModel m_ViewModel;

            public CreateLogFileCommand(GeneralSettingsViewModel viewModel)
            {
                m_ViewModel = viewModel;
                m_ViewModel.PropertyChanged += (s, e) =>
                {
                    if (null != CanExecuteChanged)
                        CanExecuteChanged(this, EventArgs.Empty);
                };
            }

            public bool CanExecute(object parameter)
            {
                return null != m_ViewModel;
            }

            public event EventHandler CanExecuteChanged;

            /// <summary>
            /// ICommand requires a void Execute, so this is async void. The awaited method catches
            /// exceptions from its own work.
            /// </summary>
            public async void Execute(object parameter)
            {
                await m_ViewModel.CreateLogFileImplementation();
            }
        }

        private class LaunchWebsiteCommand : System.Windows.Input.ICommand
        {
            private readonly GeneralSettingsViewModel m_ViewModel;

            public LaunchWebsiteCommand(GeneralSettingsViewModel viewModel)
            {
                m_ViewModel = viewModel;
                m_ViewModel.PropertyChanged += (s, e) =>
                {
                    if (null != CanExecuteChanged)
                        CanExecuteChanged(this, EventArgs.Empty);
                };
            }

            public bool CanExecute(object parameter)
            {
                return null != m_ViewModel;
            }

            public event EventHandler CanExecuteChanged;

            public async void Execute(object parameter)
            {
                await m_ViewModel.LaunchWebsiteImplementation();
            }
        }

        /// <summary>
        /// Persists the value through ApplicationHelper before notifying, and only when the value
        /// actually changes.
        /// </summary>
        public bool DebugMode
        {
            get
            {
                return m_DebugMode;
            }
            set
            {
                if (m_DebugMode != value)
                {
                    m_DebugMode = value;
                    ApplicationHelper.SetDebugMode(m_DebugMode);
                    RaisePropertyChanged(() => DebugMode);
                }
            }
        }

        /// <summary>
        /// Raises changing and changed on every assignment, even for the same text, which also
        /// makes every command re-check CanExecute.
        /// </summary>
        public string UploadLimit
        {
            get
            {
                return m_UploadLimit;
            }
            set
            {
                RaisePropertyChanging(() => UploadLimit);
                m_UploadLimit = value;
                RaisePropertyChanged(() => UploadLimit);
            }
        }

        public string DownloadLimit
        {
            get
            {
                return m_DownloadLimit;
            }
            set
            {
                RaisePropertyChanging(() => DownloadLimit);
                m_DownloadLimit = value;
                RaisePropertyChanged(() => DownloadLimit);
            }
        }

        /// <summary>
        /// Set to the path returned by the support-file generator. As a plain auto-property, it
        /// raises no change notification.
        /// </summary>
        public string LogfileFullPath
        {
            get;
            set;
        }

        public bool ShowNotifications
        {
            get
            {
                return m_ShowNotifications;
            }
            set
            {
                if (m_ShowNotifications != value)
                {
                    m_ShowNotifications = value;
                    ApplicationHelper.SetShowNotifications(m_ShowNotifications);
                    RaisePropertyChanged(() => ShowNotifications);
                }
            }
        }

        public bool AutoStart
        {
            get { return m_AutoStart; }
            set
            {
                if (value == m_AutoStart)
                    return;

                m_AutoStart = value;
                ApplicationHelper.SetAutoStart(m_AutoStart);
                RaisePropertyChanged(() => AutoStart);
            }
        }

        /// <summary>
        /// Designer-only constructor. It throws outside design time and leaves the services and
        /// commands unset.
        /// </summary>
        public GeneralSettingsViewModel()
        {
            if (!this.IsInDesignTime())
                throw new ArgumentException("Design time ctor used out of design time.");

            LoadDesignTimeData();
        }

        /// <summary>
        /// Stores the services before building the commands, because the commands call
        /// implementations that use them.
        /// </summary>
        public GeneralSettingsViewModel(ISyncManager syncManager, ISettingsService settingsSevice)
        {
            m_SyncManager = syncManager ?? throw new ArgumentNullException(nameof(syncManager));
            m_SettingsService = settingsSevice ?? throw new ArgumentNullException(nameof(settingsSevice));
            ApplyUploadLimit = new ApplyUploadLimitCommand(this);
            ApplyDownloadLimit = new ApplyDownloadLimitCommand(this);
            CreateLogFile = new CreateLogFileCommand(this);
            LaunchWebsite = new LaunchWebsiteCommand(this);
        }

        internal async Task LoadViewModelData()
        {
            // These assignments run the setters, which call ApplicationHelper's setters only when
            // the loaded value differs from the field. The fields start false, so a stored true is
            // written back once.
            AutoStart = ApplicationHelper.GetAutoStart();
            DebugMode = ApplicationHelper.GetDebugMode();
            ShowNotifications = ApplicationHelper.GetShowNotifications();
            // The current values are recorded before UploadLimit and DownloadLimit are set. When
            // those setters raise PropertyChanged, the apply commands therefore see equal text and
            // stay disabled.
            m_CurrentUploadLimit = ApplicationHelper.GetUploadLimit().ToString();
            m_CurrentDownloadLimit = ApplicationHelper.GetDownloadLimit().ToString();
            UploadLimit = m_CurrentUploadLimit;
            DownloadLimit = m_CurrentDownloadLimit;
            // All reads above are synchronous. The yield only gives this method an awaited step.
            await Task.Yield();
        }

        private void ApplyUploadLimitImplementation()
        {
            try
            {
                OnViewModelWorking();
                // CanExecute has already checked that the text parses, but any parse failure still
                // lands in the catch and goes to OnViewModelError.
                var value = Int32.Parse(UploadLimit);

                // A value below the minimum is raised to it unless it is 0, which is kept. For
                // example, 30 is saved as 50.
                if (value < MinUploadSpeedLimit && value != 0)
                    value = MinUploadSpeedLimit;

                if (value > MaxUploadSpeedLimit)
                    value = MaxUploadSpeedLimit;

                ApplicationHelper.SetUploadLimit(value);
                // Writes the clamped value back so the field shows what was saved. Recording it as
                // current then disables the command until the text is edited again.
                UploadLimit = value.ToString();
                m_CurrentUploadLimit = UploadLimit;
                OnViewModelSaved();
            }
            catch (Exception ex)
            {
                OnViewModelError(ex);
            }
            finally
            {
                OnViewModelWorkCompleted();
            }
        }

        private void ApplyDownloadLimitImplementation()
        {
            try
            {
                OnViewModelWorking();
                // Same flow as the upload path: parse, clamp to the download bounds with 0 kept,
                // save, write back, and record as current.
                var value = Int32.Parse(DownloadLimit);

                if (value < MinDownloadSpeedLimit && value != 0)
                    value = MinDownloadSpeedLimit;

                if (value > MaxDownloadSpeedLimit)
                    value = MaxDownloadSpeedLimit;

                ApplicationHelper.SetDownloadLimit(value);
                DownloadLimit = value.ToString();
                m_CurrentDownloadLimit = DownloadLimit;
                OnViewModelSaved();
            }
            catch (Exception ex)
            {
                OnViewModelError(ex);
            }
            finally
            {
                OnViewModelWorkCompleted();
            }
        }

        private async Task CreateLogFileImplementation()
        {
            try
            {
                OnViewModelWorking();
                // The file name is built from the product name and the current version, with every
                // space removed.
                LogfileFullPath = await SupportFileHelper.GenerateSupportFileToDesktopAsync($"{ConfigurationHelper.FullProductName}.{ApplicationHelper.GetCurrentVersion()}".Replace(" ", ""), true);
                OnViewModelCreated(Logfilecreated);
            }
            catch (Exception ex)
            {
                OnViewModelError(ex);
            }
            finally
            {
                OnViewModelWorkCompleted();
            }
        }

        private async Task LaunchWebsiteImplementation()
        {
            try
            {
                OnViewModelWorking();
                // Fetches the web URLs from the settings service on each run and opens FilesUrl. A
                // failed fetch is reported through OnViewModelError.
                ApplicationHelper.LaunchUrl((await m_SettingsService.GetWebUrlsAsync()).FilesUrl);
            }
            catch (Exception ex)
            {
                OnViewModelError(ex);
            }
            finally
            {
                OnViewModelWorkCompleted();
            }
        }

        /// <summary>
        /// Left empty, so the design-time constructor produces a view model with default values.
        /// </summary>
        private void LoadDesignTimeData()
        {
        }
    }
}
