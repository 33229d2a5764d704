/*
 * Shows a folder tree and reports its view model's errors in a dialog over the window that holds
 * the control. The dialog manager is resolved, and the handler attached, only outside the
 * designer.
 */
using System.Windows;
using Mellera.Sync.Common.BaseClasses;
using Mellera.Sync.Common.Ioc;
using Mellera.Sync.UI.Managers;
using Mellera.Sync.UI.Utils;
using Mellera.Sync.UI.ViewModels;

namespace Mellera.Sync.UI.UserControls
{
    /// <summary>
    /// Folder tree of an ExcludeFoldersViewModel: unchecked folders are not synced.
    /// </summary>
    public partial class ExcludeFolders
    {
        private IDialogManager m_DialogManager;

        public ExcludeFolders()
        {
            InitializeComponent();
            if (!this.IsInDesignTime())
            {
                m_DialogManager = Container.Resolve<IDialogManager>();
            }
        }
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only a new context of the expected model type gets the handler; a null or other
            // context is ignored.
            if (!this.IsInDesignTime() && e.NewValue is ExcludeFoldersViewModel viewModel)
            {
                viewModel.ViewModelError += ViewModel_ViewModelError;
            }
        }
        private void ViewModel_ViewModelError(object sender, ViewModelErrorEventArgs e)
        {
            // The window is looked up when the error happens, so the control needs no Owner of its
            // own.
            m_DialogManager.ShowErrorMessage(Window.GetWindow(this), e.ViewModelException);
        }
    }
}
