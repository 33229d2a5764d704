/*
 * Code-behind for a settings view that reacts to its view model's events. It reports view model
 * errors through the dialog manager and shows an information box when the view model announces
 * that a log file was created. The dialog manager is resolved from the container at construction,
 * except in the designer. Handlers move from the old view model to the new one each time the
 * DataContext changes, and ViewModel simply casts DataContext, so it is null until a view model is
 * assigned.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Mellera.Sync.Common.BaseClasses;
using Mellera.Sync.Common.Ioc;
using Mellera.Sync.UI.Managers;
using Mellera.Sync.UI.ViewModels;
using Mellera.Sync.UI.Utils;
using Mellera.Sync.BaseResources;
using System.IO;

namespace Mellera.Sync.UI.UserControls
{
    public partial class GeneralSettings 
    {
        private IDialogManager m_DialogManager;
        // -----------------------------
        public Window Owner { get; set; }
        // -----------------------------
        public GeneralSettingsViewModel ViewModel { get { return (GeneralSettingsViewModel)DataContext; } }
        // -----------------------------
        public GeneralSettings()
        {
            InitializeComponent();
            // In the designer no dialog manager is resolved, and DataContextChanged attaches no
            // handlers either, so the handlers never run with a null manager.
            if (!this.IsInDesignTime())
            {
                m_DialogManager = Container.Resolve<IDialogManager>();
            }
        }
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!this.IsInDesignTime())
            {
                // Runs on every DataContext change: the old view model loses its handlers, the new
                // one, if any, gets them.
                if (e.OldValue is GeneralSettingsViewModel old)
                {
                    old.ViewModelError -= ViewModel_ViewModelError;
                    old.ViewModelCreated -= ViewModel_ViewModelCreated;
                }
                if (ViewModel != null)
                {
                    AttachEvents();
                }
            }
        }
        // -----------------------------
        void ViewModel_ViewModelError(object sender, ViewModelErrorEventArgs e)
        {
            m_DialogManager.ShowErrorMessage(Owner, e.ViewModelException);
        }
        private void AttachEvents()
        {
            ViewModel.ViewModelError += new ViewModelErrorEventHandler(ViewModel_ViewModelError);
            ViewModel.ViewModelCreated += ViewModel_ViewModelCreated;
        }
        private void ViewModel_ViewModelCreated(object sender, EventArgs e)
        {
            // Only the "logfilecreated" message is handled. Only the file name is shown, in place
            // of %filename% in the resource text: a path ending in logs\sync.log gives sync.log.
            if (ViewModel.ViewModelMessage == "logfilecreated")
            {
                try
                {
                    string fileName = Path.GetFileName(ViewModel.LogfileFullPath);
                    MessageBox.Show(BaseResources.ResourceHelper.MessageBox_LogFileCreatedMessage.Replace("%filename%", fileName),
                        BaseResources.ResourceHelper.MessageBox_LogFileCreatedCaption, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                finally
                {
                    // Runs even if showing the box throws, so the path is cleared once the message
                    // has been handled.
                    ViewModel.LogfileFullPath = null;
                }
            }
        }
        private void DetachEvents()
        {
            ViewModel.ViewModelError -= new ViewModelErrorEventHandler(ViewModel_ViewModelError);
            ViewModel.ViewModelCreated -= ViewModel_ViewModelCreated;
        }
    }
}
