/*
 * Hosts the selective sync dialog for a view model passed in by the caller. Errors raised by the
 * view model are shown through the dialog manager. A saved event from the view model closes the
 * window with DialogResult set to true. Saving starts from a button handler, which asks the user
 * to confirm with an OK/Cancel warning before running the view model's Save command. The
 * constructor subscribes to both view model events, and closing the window removes those
 * subscriptions.
 */
using log4net;
using Mellera.Sync.BaseResources;
using Mellera.Sync.Common.BaseClasses;
using Mellera.Sync.UI.ViewModels;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;

namespace Mellera.Sync.UI.Views
{
    /// <summary>
    /// Interaction logic for SelectiveSync.xaml
    /// </summary>
    public partial class SelectiveSync : Window
    {
        private readonly static ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly Managers.IDialogManager m_DialogManager;
        public SelectiveSyncViewModel ViewModel
        {
            get { return (SelectiveSyncViewModel)this.DataContext; }
        }

        public SelectiveSync()
        {
            InitializeComponent();
        }

        public SelectiveSync(SelectiveSyncViewModel selectiveSyncViewModel, Managers.IDialogManager dialogManager)
            : this()
        {
            this.DataContext = selectiveSyncViewModel;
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
        /// DialogResult true is the value the caller of ShowDialog reads back. WPF throws if
        /// DialogResult is set on a window that was not shown modally.
        /// </summary>
        private void ViewModel_ViewModelSaved(object sender, EventArgs e)
        {
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// An AggregateException is unwrapped to its base exception. If the dialog manager throws
        /// while showing the error, the failure is logged and a generic resource message box is
        /// shown instead.
        /// </summary>
        private void ViewModel_ViewModelError(object sender, ViewModelErrorEventArgs e)
        {
            var dlgFailed = false;
            try
            {
                Exception exception = e.ViewModelException;

                if (exception is AggregateException)
                    exception = exception.GetBaseException();

                this.m_DialogManager.ShowErrorMessage(this, exception);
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

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Unsubscribing here removes the view model's references to this window's handlers, so
            // later events no longer reach a closing window.
            DetachEvents();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // CanExecute is checked first, so the confirmation only appears when a save is
            // currently possible. The new object() is simply a non-null command parameter.
            if (this.ViewModel.Save.CanExecute(new object()))
            {
                // Only OK runs the save. Cancel, or closing the message box, returns Cancel and
                // leaves the selection unsaved.
                if (MessageBox.Show(this, ResourceHelper.SelectiveSync_Change_Message, ResourceHelper.SelectiveSync_Change_Title, MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                {
                    this.ViewModel.Save.Execute(new object());
                }
            }
        }
    }
}
