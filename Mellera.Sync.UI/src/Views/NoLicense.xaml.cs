/*
 * Shows a window that takes a view model from the caller and reports any errors that view model
 * raises. The two-argument constructor runs InitializeComponent, sets DataContext, stores the
 * dialog manager, and then subscribes to the view model's error event. That order matters because
 * the ViewModel property reads the view model back from DataContext by cast. If the subscription
 * came before the DataContext assignment, it would find no view model.
 */
using log4net;
using Mellera.Sync.BaseResources;
using Mellera.Sync.Common.BaseClasses;
using Mellera.Sync.UI.ViewModels;
using System;
using System.Reflection;
using System.Windows;

namespace Mellera.Sync.UI.Views
{
    /// <summary>
    /// Interaction logic for NoLicense.xaml
    /// </summary>
    public partial class NoLicense : Window
    {
        private readonly static ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly Managers.IDialogManager m_DialogManager;
        public NoLicenseViewModel ViewModel
        {
            get { return (NoLicenseViewModel)this.DataContext; }
        }

        public NoLicense()
        {
            InitializeComponent();
        }

        public NoLicense(NoLicenseViewModel noLicenseViewModel, Managers.IDialogManager dialogManager)
            : this()
        {
            this.DataContext = noLicenseViewModel;
            this.m_DialogManager = dialogManager;
            AttachEvents();
        }

        private void AttachEvents()
        {
            this.ViewModel.ViewModelError += ViewModel_ViewModelError;
        }

        /// <summary>
        /// An AggregateException is reduced to its base exception before the dialog manager shows
        /// it. The return inside the try means the generic resource message box appears only when
        /// showing the error itself threw. In that case the failure is logged first.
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

        private void DetachEvents()
        {
            this.ViewModel.ViewModelError -= ViewModel_ViewModelError;
        }
    }
}
