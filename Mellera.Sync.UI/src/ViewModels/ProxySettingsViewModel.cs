/*
 * Edits the proxy configuration. LoadViewModelData copies the stored ProxySetting into bindable
 * fields, and the ApplySettings command builds a new ProxySetting from those fields, passes it to
 * ProxyHelper and stores it. Three boolean properties act as a radio group, and the member set to
 * true writes the private mode field that GetProxySetting reads. The last loaded or applied
 * setting is kept as a baseline; the command is enabled only when the edited setting is valid and
 * differs from it.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Mellera.Sync.Common.BaseClasses;
using Mellera.Sync.Common.Entities;
using Mellera.Sync.Common.Helpers;
using Mellera.Sync.UI.Helpers;
using Mellera.Sync.UI.Utils;

namespace Mellera.Sync.UI.ViewModels
{
    public class ProxySettingsViewModel : ViewModelBase
    {
        #region Public Properties

        public ICommand ApplySettings { get; set; }

        #endregion

        #region Proxy Settings
        /// <summary>
        /// Mode written into new settings. It changes only when one of the three flags is set to
        /// true, and it starts as AutoDetect to match the initial flag.
        /// </summary>
        private ProxySettingMode m_ProxySettingMode = ProxySettingMode.AutoDetect;

        /// <summary>
        /// Setting a flag true clears the other two flags and selects its mode; setting it false
        /// changes nothing else, so the mode keeps its last value. The nested setters receive false
        /// and so do not recurse further.
        /// </summary>
        public bool IsProxySettingsNoProxy
        {
            get { return this.m_IsProxySettingsNoProxy; }
            set
            {
                this.m_IsProxySettingsNoProxy = value;
                if (value)
                {
                    this.IsProxySettingsManual = false;
                    this.IsProxySettingsAutoDetect = false;
                    this.RequiresPassword = false;

                    this.m_ProxySettingMode = ProxySettingMode.NoProxy;
                }
                this.RaisePropertyChanged(() => this.IsProxySettingsNoProxy);
            }
        }

        private bool m_IsProxySettingsNoProxy;

        public bool IsProxySettingsAutoDetect
        {
            get { return this.m_IsProxySettingsAutoDetect; }
            set
            {
                this.m_IsProxySettingsAutoDetect = value;
                if (value)
                {
                    this.IsProxySettingsManual = false;
                    this.IsProxySettingsNoProxy = false;
                    this.RequiresPassword = false;

                    this.m_ProxySettingMode = ProxySettingMode.AutoDetect;
                }
                this.RaisePropertyChanged(() => this.IsProxySettingsAutoDetect);
            }
        }

        private bool m_IsProxySettingsAutoDetect = true;

        /// <summary>
        /// Unlike the other two flags, selecting manual leaves RequiresPassword as it is.
        /// </summary>
        public bool IsProxySettingsManual
        {
            get { return this.m_IsProxySettingsManual; }
            set
            {
                this.m_IsProxySettingsManual = value;
                if (value)
                {
                    this.IsProxySettingsAutoDetect = false;
                    this.IsProxySettingsNoProxy = false;

                    this.m_ProxySettingMode = ProxySettingMode.PredefinedProxy;
                }
                this.RaisePropertyChanged(() => this.IsProxySettingsManual);
            }
        }

        private bool m_IsProxySettingsManual;

        private string m_ProxyAddress = string.Empty;

        public string ProxyAddress
        {
            get { return this.m_ProxyAddress; }
            set
            {
                this.m_ProxyAddress = value;
                this.RaisePropertyChanged(() => this.ProxyAddress);
            }
        }

        private string m_ProxyPort;

        public string ProxyPort
        {
            get { return this.m_ProxyPort; }
            set
            {
                this.m_ProxyPort = value;
                this.RaisePropertyChanged(() => this.ProxyPort);
            }
        }

        private bool m_RequiresPassword;

        public bool RequiresPassword
        {
            get { return this.m_RequiresPassword; }
            set
            {
                this.m_RequiresPassword = value;
                this.RaisePropertyChanged(() => this.RequiresPassword);
            }
        }

        private string m_ProxyUsername = string.Empty;

        public string ProxyUsername
        {
            get { return this.m_ProxyUsername; }
            set
            {
                this.m_ProxyUsername = value;
                this.RaisePropertyChanged(() => this.ProxyUsername);
            }
        }

        private string m_ProxyPassword = string.Empty;

        public string ProxyPassword
        {
            get { return this.m_ProxyPassword; }
            set
            {
                this.m_ProxyPassword = value;
                this.RaisePropertyChanged(() => this.ProxyPassword);
            }
        }

        private ProxySetting m_CurrentProxySetting;
        #endregion

        #region Ctor
        /// <summary>
        /// In the designer the command is not created, so ApplySettings stays null.
        /// </summary>
        public ProxySettingsViewModel()
        {
            if (this.IsInDesignTime())
            {
                LoadDesignTimeData();
            }
            else
            {
                ApplySettings = new ApplySettingsCommand(this);
            }
        }
        #endregion

        #region Load Viewmodel
        /// <summary>
        /// Each true assignment clears the other flags, so the flag matching the stored mode ends
        /// true. If the stored mode is none of the three, all flags end false and the mode field
        /// keeps its previous value. RequiresPassword is set after the flags because the
        /// auto-detect and no-proxy setters reset it.
        /// </summary>
        internal async Task LoadViewModelData()
        {
            var proxySettings = ApplicationHelper.GetProxySettings();

            this.IsProxySettingsAutoDetect = (proxySettings.ProxySettingMode == ProxySettingMode.AutoDetect);
            this.IsProxySettingsManual = (proxySettings.ProxySettingMode == ProxySettingMode.PredefinedProxy);
            this.IsProxySettingsNoProxy = (proxySettings.ProxySettingMode == ProxySettingMode.NoProxy);

            this.ProxyAddress = proxySettings.Server;
            this.ProxyPort = proxySettings.ServerPort.ToString();
            this.RequiresPassword = proxySettings.ProxyRequiresAuth;
            this.ProxyUsername = proxySettings.Username;
            this.ProxyPassword = proxySettings.Password;

            m_CurrentProxySetting = proxySettings;
            // Raising this name fires PropertyChanged, which makes ApplySettingsCommand re-check
            // CanExecute against the baseline just stored.
            this.RaisePropertyChanged("CurrentProxySetting");

            await Task.Yield();
        }
        #endregion

        #region Commands
        /// <summary>
        /// The new setting goes to ProxyHelper.ApplySettings and then to
        /// ApplicationHelper.SetProxySettings. The baseline is replaced only after both succeed, so
        /// a failure keeps the previous baseline and is reported through OnViewModelError.
        /// </summary>
        private void ApplySettingsImplementation()
        {
            try
            {
                this.OnViewModelWorking();
                var newProx = GetProxySetting();
                ProxyHelper.ApplySettings(newProx);
                ApplicationHelper.SetProxySettings(newProx);
                m_CurrentProxySetting = newProx;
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
        #endregion

        #region Private methods
        /// <summary>
        /// Builds a fresh ProxySetting from the current field values. The port text is parsed with
        /// int.TryParse: "8080" gives 8080, while an empty, null or "80a" text leaves ServerPort
        /// unassigned.
        /// </summary>
        private ProxySetting GetProxySetting()
        {
            var newProxyitem = new ProxySetting()
            {
                ProxySettingMode = m_ProxySettingMode,
                Server = ProxyAddress
            };
            int port;
            if (int.TryParse(ProxyPort, out port))
            {
                newProxyitem.ServerPort = port;
            }

            newProxyitem.ProxyRequiresAuth = RequiresPassword;
            newProxyitem.Username = ProxyUsername;
            newProxyitem.Password = ProxyPassword;

            return newProxyitem;
        }
        #endregion

        #region Design-Time Data

        private void LoadDesignTimeData()
        {
        }

        #endregion

        private class ApplySettingsCommand : ICommand
        {
            private readonly ProxySettingsViewModel m_ViewModel;

            public ApplySettingsCommand(ProxySettingsViewModel viewModel)
            {
                this.m_ViewModel = viewModel;
                this.m_ViewModel.PropertyChanged +=
                    (s, e) =>
                    {
                        if (this.CanExecuteChanged != null) this.CanExecuteChanged(this, EventArgs.Empty);
                    };
            }

            /// <summary>
            /// Builds the candidate setting twice per query. It returns false when the candidate
            /// fails IsValid or Equals the baseline, so the command stays disabled until an edit
            /// produces a valid, different setting.
            /// </summary>
            public bool CanExecute(object parameter)
            {
                if (m_ViewModel == null)
                {
                    return false;
                }
                if (!m_ViewModel.GetProxySetting().IsValid())
                {
                    return false;
                }
                if (m_ViewModel.GetProxySetting().Equals(m_ViewModel.m_CurrentProxySetting))
                {
                    return false;
                }

                return true;
            }

            public event EventHandler CanExecuteChanged;

            public void Execute(object parameter)
            {
                m_ViewModel.ApplySettingsImplementation();
            }
        }
    }
}
