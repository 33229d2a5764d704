/*
 * Code-behind for a proxy settings view that keeps a PasswordBox and its view model's
 * ProxyPassword in step by hand, since PasswordBox.Password cannot be data-bound. The box is
 * filled from the view model when it loads and writes back on each key release. View model errors
 * are shown through a dialog manager resolved from the container outside the designer, and the
 * handlers are attached again whenever the DataContext changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Mellera.Sync.Common.BaseClasses;
using Mellera.Sync.Common.Ioc;
using Mellera.Sync.UI.ViewModels;
using Mellera.Sync.UI.Utils;
using Mellera.Sync.UI.Managers;

namespace Mellera.Sync.UI.UserControls
{
    public partial class ProxySettings 
    {
        private IDialogManager m_DialogManager;
        // -----------------------------
        public Window Owner { get; set; }
        // -----------------------------
        private ProxySettingsViewModel ViewModel
        {
            get { return (ProxySettingsViewModel)DataContext; }
        }
        // -----------------------------
        public ProxySettings()
        {
            InitializeComponent();
            if (!this.IsInDesignTime())
            {
                m_DialogManager = Container.Resolve<IDialogManager>();
            }
        }
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!this.IsInDesignTime())
            {
                // Runs on every DataContext change: the old view model and the password box lose
                // their handlers before the new view model, if any, attaches them again.
                if (e.OldValue is ProxySettingsViewModel old)
                {
                    old.ViewModelError -= ViewModel_ViewModelError;
                }
                passwordBox.Loaded -= passwordBox_Loaded;
                if (ViewModel != null)
                {
                    AttachEvents();
                }
            }
        }
        // -----------------------------
        private void AttachEvents()
        {
            ViewModel.ViewModelError += new ViewModelErrorEventHandler(ViewModel_ViewModelError);
            // Subscribing here means the password is copied into the box only after a view model
            // has been assigned.
            passwordBox.Loaded += new RoutedEventHandler(passwordBox_Loaded);
        }
        private void DetachEvents()
        {
            ViewModel.ViewModelError -= new ViewModelErrorEventHandler(ViewModel_ViewModelError);
            passwordBox.Loaded -= new RoutedEventHandler(passwordBox_Loaded);
        }
        private void ViewModel_ViewModelError(object sender, ViewModelErrorEventArgs e)
        {
            m_DialogManager.ShowErrorMessage(Owner, e.ViewModelException);
        }
        private void passwordBox_KeyUp(object sender, KeyEventArgs e)
        {
            // Runs on every key release, so the view model holds the current text after each
            // keystroke, with leading and trailing spaces dropped.
            ViewModel.ProxyPassword = ((PasswordBox)sender).Password.Trim();
        }
        private void passwordBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Fills the box from the view model so that a saved password appears when the view is
            // shown.
            passwordBox.Password = ViewModel.ProxyPassword;
        }

    }
}
