/*
 * Backs a no-license screen with two commands that fetch the web URLs from the settings service
 * and open one of them: Buy opens AccountUrl and Unlink opens SyncManagementUrl. Both commands are
 * enabled once built with the view model and re-raise CanExecuteChanged on every PropertyChanged.
 * Both implementations report progress and errors through ViewModelBase's OnViewModelWorking,
 * OnViewModelError and OnViewModelWorkCompleted.
 */
using Mellera.Sync.Common.BaseClasses;
using Mellera.Sync.Common.Helpers;
using Mellera.Sync.Interfaces;
using Mellera.Sync.UI.Utils;
using System;
using System.Threading.Tasks;
using Mellera.Api4.Wrapper.Services;

namespace Mellera.Sync.UI.ViewModels
{
    public class NoLicenseViewModel : ViewModelBase
    {
        private readonly ISyncManager m_SyncManager;
        private readonly ISettingsService m_SettingsService;

        /// <summary>
        /// These have public setters but are assigned only in the runtime constructor.
        /// </summary>
        public System.Windows.Input.ICommand Unlink { get; set; }
        public System.Windows.Input.ICommand Buy { get; set; }

        private class BuyCommand : System.Windows.Input.ICommand
        {
            private readonly NoLicenseViewModel m_ViewModel;

            public BuyCommand(NoLicenseViewModel viewModel)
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
            /// ICommand requires a void Execute, so this is async void. BuyImplementation catches
            /// exceptions from its own work.
            /// </summary>
            public async void Execute(object parameter)
            {
                await m_ViewModel.BuyImplementation();
            }
        }

        private class UnlinkCommand : System.Windows.Input.ICommand
        {
            private readonly NoLicenseViewModel m_ViewModel;

            public UnlinkCommand(NoLicenseViewModel viewModel)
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
                await m_ViewModel.UnlinkImplementation();
            }
        }


        /// <summary>
        /// Designer-only constructor. It throws outside design time and leaves the services and
        /// commands unset.
        /// </summary>
        public NoLicenseViewModel()
        {
            if (!this.IsInDesignTime())
                throw new ArgumentException("Design time ctor used out of design time.");

            LoadDesignTimeData();
        }

        /// <summary>
        /// Stores the services before building the commands, whose implementations use the settings
        /// service.
        /// </summary>
        public NoLicenseViewModel(ISyncManager syncManager, ISettingsService settingsService)
        {
            m_SyncManager = syncManager ?? throw new ArgumentNullException(nameof(syncManager));
            m_SettingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
            Buy = new BuyCommand(this); ;
            Unlink = new UnlinkCommand(this);
        }

        /// <summary>
        /// Plain properties with no change notification; nothing in this class reads them.
        /// </summary>
        public string Username { get; set; }

        public string Password { get; set; }

        internal async Task UnlinkImplementation()
        {
            try
            {
                OnViewModelWorking();
                // Unlinking here only opens the sync management page from a freshly fetched URL
                // set; nothing is changed locally.
                ApplicationHelper.LaunchUrl((await m_SettingsService.GetWebUrlsAsync()).SyncManagementUrl);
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

        internal async Task BuyImplementation()
        {
            try
            {
                OnViewModelWorking();
                // Opens the account page, fetching the URLs again on every run.
                ApplicationHelper.LaunchUrl((await m_SettingsService.GetWebUrlsAsync()).AccountUrl);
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

        private void LoadDesignTimeData()
        { }
    }
}
