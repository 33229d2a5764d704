/*
 * Runs the setup wizard window. On load it awaits the view model's data loading. A browse button
 * lets the user pick the sync folder, and a saved event from the view model closes the window with
 * DialogResult true. Errors from the view model are routed by type: an API out-of-sync-license
 * status opens the no-license dialog, a disallowed sync folder location shows a fixed resource
 * message, and anything else is shown as the exception. Event subscriptions are removed while
 * closing. Once the window has closed without a true DialogResult, the sync manager is unlinked.
 */
using log4net;
using Mellera.Api4.Wrapper.Exceptions;
using Mellera.Sync.BaseResources;
using Mellera.Sync.Common.BaseClasses;
using Mellera.Sync.Exceptions;
using Mellera.Sync.UI.ViewModels;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;

namespace Mellera.Sync.UI.Views
{
    /// <summary>
    /// Interaction logic for SetupWizard.xaml
    /// </summary>
    public partial class SetupWizard : Window
    {
        private readonly static ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly Managers.IDialogManager m_DialogManager;
        private SetupWizardViewModel ViewModel
        {
            get { return (SetupWizardViewModel)this.DataContext; }
        }

        public SetupWizard()
        {
            InitializeComponent();
        }

        public SetupWizard(SetupWizardViewModel setupWizardViewModel, Managers.IDialogManager dialogManager)
            : this()
        {
            this.DataContext = setupWizardViewModel;
            this.m_DialogManager = dialogManager;
            AttachEvents();
        }

        private void AttachEvents()
        {
            this.ViewModel.ViewModelError += ViewModel_ViewModelError;
            this.ViewModel.ViewModelSaved += ViewModel_ViewModelSaved;
        }

        private void DetachEvents()
        {
            this.ViewModel.ViewModelError -= ViewModel_ViewModelError;
            this.ViewModel.ViewModelSaved -= ViewModel_ViewModelSaved;
        }

        /// <summary>
        /// Because the handler is async void, an exception from LoadViewModelData is not returned
        /// to any caller. It is raised on the dispatcher's synchronization context instead.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            await this.ViewModel.LoadViewModelData();
        }

        private void ViewModel_ViewModelError(object sender, ViewModelErrorEventArgs e)
        {
            var dlgFailed = false;
            try
            {
                Exception exception = e.ViewModelException;

                if (exception is AggregateException)
                    exception = exception.GetBaseException();

                // The type test runs after unwrapping, so an ApiException wrapped in an
                // AggregateException still reaches the license branch.
                if (exception is ApiException && ((ApiException)exception).StatusCode == Api4.Wrapper.Exceptions.StatusCode.OutOfSyncLicense)
                {
                    // If the no-license dialog throws, the original exception is shown as a normal
                    // error instead. If that also throws, the outer catch falls back to the
                    // generic message box.
                    try
                    {
                        this.m_DialogManager.ShowNoLicenseDialog(this);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                        this.m_DialogManager.ShowErrorMessage(this, exception);
                    }
                        
                }
                else if(exception is UnallowedSyncFolderLocationException)
                {
                    // Only the fixed resource text is shown here, not the exception's own message.
                    this.m_DialogManager.ShowErrorMessage(this, ResourceHelper.ErrorMsg_General_UnallowedSyncFolderLocationException_Message);
                }
                else
                {
                    this.m_DialogManager.ShowErrorMessage(this, exception);
                }

                // Returning here skips the fallback, which runs only when the outer catch has set
                // dlgFailed.
                return;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                dlgFailed = true;
            }

            if (dlgFailed)
            {
                MessageBox.Show(ResourceHelper.ErrorMsg_GeneralError_Message, ResourceHelper.ErrorMsg_Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ViewModel_ViewModelSaved(object sender, EventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // FolderBrowserDialog is a disposable WinForms dialog. It opens on the current sync
            // folder, and the view model changes only on OK, so cancelling keeps the previous
            // location.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.SelectedPath = ViewModel.SyncFolderLocationViewModel.SyncFolderLocation;
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    ViewModel.SyncFolderLocationViewModel.SyncFolderLocation = dialog.SelectedPath;
                }
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Removes both view model subscriptions before the window closes.
            DetachEvents();
        }

        private async void Window_Closed(object sender, EventArgs e)
        {
            // DialogResult is a bool?. If the user closes the window without saving, it is null,
            // which is not true, so the unlink runs. Only a save, which sets it to true, keeps the
            // link.
            if (DialogResult != true)
            {
                // The unlink runs after the window has closed, inside an async void handler, so no
                // caller waits for it; a failure is logged.
                try
                {
                    await ViewModel.SyncManager.UnlinkAsync();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }
        }
    }
}
