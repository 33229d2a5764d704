/*
 * Code-behind for the share dialog window, with a ShareViewModel as its DataContext. A save from
 * the view model closes the window. Errors are shown through the dialog manager, with a plain
 * message box as fallback. If the window is closed before a save, the user is asked to confirm.
 * DialogCompleted links the save handler and the closing handler.
 */
using Mellera.Sync.Common.BaseClasses;
using Mellera.Sync.UI.Managers;
using Mellera.Sync.UI.ViewModels;
using Mellera.Sync.BaseResources;
using log4net;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Mellera.Sync.UI.Views
{
    /// <summary>
    /// Interaction logic for Share.xaml
    /// </summary>
    public partial class Share 
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public ShareViewModel ViewModel
        {
            // The cast throws if DataContext holds another type, and returns null after the
            // parameterless constructor.
            get { return (ShareViewModel)DataContext; }
        }
        
        private readonly IDialogManager m_DialogManager;
        /// <summary>
        /// Set only by the save handler, so closing after a save skips the confirmation prompt.
        /// </summary>
        private bool DialogCompleted;

        #region Constructors

        public Share()
        {
            InitializeComponent();
            // The date picker's calendar starts at today, so earlier dates are not shown.
            deadlineDatePicker.DisplayDateStart = DateTime.Today;
        }

        /// <summary>
        /// Chains to the parameterless constructor so InitializeComponent runs first. DataContext
        /// has to be set before AttachEvents, because ViewModel reads it.
        /// </summary>
        public Share(ShareViewModel shareViewModel, IDialogManager dialogManager):this()
        {
            DataContext = shareViewModel;

            m_DialogManager = dialogManager;

            AttachEvents();
        }

        #endregion

        #region View model Events

        private void AttachEvents()
        {
            ViewModel.ViewModelError += ViewModel_ViewModelError;
            ViewModel.ViewModelSaved += ViewModel_ViewModelSaved;
        }

        private void DetachEvents()
        {
            ViewModel.ViewModelError -= ViewModel_ViewModelError;
            ViewModel.ViewModelSaved -= ViewModel_ViewModelSaved;
        }

        private void ViewModel_ViewModelSaved(object sender, EventArgs e)
        {
            DialogCompleted = true;
            Close();
        }

        private void ViewModel_ViewModelError(object sender, ViewModelErrorEventArgs e)
        {
            bool showGeneralError = false;
            try
            {
                var innerException = e.ViewModelException;
                // Unwraps an AggregateException, such as one from a faulted task, to its innermost
                // exception so the dialog shows the actual cause.
                if (innerException is AggregateException) innerException = innerException.GetBaseException();
                m_DialogManager.ShowErrorMessage(this, innerException);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                showGeneralError = true;
            }
            // Shown outside the catch, and only when the dialog manager itself threw.
            if (showGeneralError) System.Windows.MessageBox.Show(ResourceHelper.ErrorMsg_GeneralError_Message, ResourceHelper.ErrorMsg_Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        #endregion

        #region View events

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!DialogCompleted)
            {
                // The default button is No, and any answer other than Yes cancels the close.
                if (MessageBox.Show(ResourceHelper.MessageBox_CancelShareDialogMessage, ResourceHelper.MessageBox_CancelShareDialogCaption, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) e.Cancel = true;
            }
        }

        #endregion

    }
}
