/*
 * Connects the account settings view model to dialogs. Once a data context is set, the control
 * subscribes to the model's error and edit events. Errors go through the dialog manager, and edit
 * requests are answered with a folder picker that moves a sync folder, or with the selective sync
 * dialog for excluded folders. The hosting window must set Owner, since the error dialogs, the
 * conflict message box and the selective sync dialog are shown over it.
 */
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Mellera.Sync.BaseResources;
using Mellera.Sync.Common.BaseClasses;
using Mellera.Sync.Common.Entities;
using Mellera.Sync.Common.Helpers;
using Mellera.Sync.Common.Ioc;
using Mellera.Sync.UI.Managers;
using Mellera.Sync.UI.Utils;
using Mellera.Sync.UI.ViewModels;
using Mellera.Sync.UI.Views;

namespace Mellera.Sync.UI.UserControls
{
    public partial class AccountSettings
    {
        /// <summary>
        /// Stays null in the designer, where nothing is resolved; the handlers that use it are
        /// attached only outside the designer too.
        /// </summary>
        private IDialogManager m_DialogManager;
        // -----------------------------
        public Window Owner { get; set; }
        // -----------------------------
        private AccountSettingsViewModel ViewModel { get { return (AccountSettingsViewModel)DataContext; } }
        // -----------------------------
        public AccountSettings()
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
                // The handlers go to whatever model the ViewModel property casts from the
                // DataContext now set.
                AttachEvents();
            }
        }
        // -----------------------------
        private void AttachEvents()
        {
            ViewModel.ViewModelError += ViewModel_ViewModelError;
            ViewModel.ViewModelEditAsync += ViewModel_ViewModelEditAsync;
        }
        private void ViewModel_ViewModelError(object sender, ViewModelErrorEventArgs e)
        {
            m_DialogManager.ShowErrorMessage(Owner, e.ViewModelException);
        }
        /// <summary>
        /// The view model asks for a new location (folder picker) or for the excluded folders
        /// (selective sync dialog).
        /// </summary>
        private async Task ViewModel_ViewModelEditAsync(object sender, ViewModelEditEventArgs e)
        {
            // Arg carries an EditProperty value; a value not listed here does nothing.
            switch ((AccountSettingsViewModel.EditProperty)e.Arg)
            {
                case AccountSettingsViewModel.EditProperty.HomeSyncFolerLocation:
                    await MoveSyncFolder(ViewModel.HomeSyncFolder);
                    break;
                case AccountSettingsViewModel.EditProperty.TeamSyncFolderLocation:
                    await MoveSyncFolder(ViewModel.TeamSyncFolder);
                    break;
                case AccountSettingsViewModel.EditProperty.ExcludedHomeFolders:
                    await ShowSelectiveSync(false);
                    break;
                case AccountSettingsViewModel.EditProperty.ExcludedTeamFolders:
                    await ShowSelectiveSync(true);
                    break;
            }
        }
        private async Task MoveSyncFolder(ISyncFolder syncFolder)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                // The sync manager adds the folder's name on disk to the chosen location, so the
                // picker opens at the folder's parent.
                dialog.SelectedPath = Path.GetDirectoryName(syncFolder.LocalPath);
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var nameOnDisk = syncFolder.IsTeam ? ConfigurationHelper.TeamSyncFolderNameOnDisk : ConfigurationHelper.HomeSyncFolderNameOnDisk;
                    // Example: moving the home folder to D:\Data is refused when D:\Data already
                    // holds a folder with the home folder's name on disk, since the moved folder
                    // would land on it.
                    if (Directory.Exists(Path.Combine(dialog.SelectedPath, nameOnDisk)))
                    {
                        MessageBox.Show(Owner, ResourceHelper.MessageBox_MoveSyncFolderConflictMessage, ResourceHelper.MessageBox_MoveSyncFolderConflictCaption, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // RefreshSyncFolders runs only after the awaited move has finished, so the
                    // view reads the folders as they are after the move.
                    await ViewModel.MoveSyncFolderLocationImplementation(syncFolder, dialog.SelectedPath);
                    ViewModel.RefreshSyncFolders();
                }
            }
        }
        /// <summary>
        /// The folders load while the dialog shows; a save closes it.
        /// </summary>
        private async Task ShowSelectiveSync(bool isTeam)
        {
            var dialog = Container.Resolve<SelectiveSync>();
            try
            {
                dialog.Owner = Owner;
                // The load starts before ShowDialog, which blocks until the dialog closes, and is
                // awaited only afterwards, so a load failure reaches the caller even when the user
                // closed the dialog first.
                var loading = dialog.ViewModel.LoadViewModelData(isTeam);
                dialog.ShowDialog();
                await loading;
            }
            finally
            {
                // The dialog came from the container, so it is released there in every case, a
                // failed load included.
                Container.Instance.Release(dialog);
            }
        }
    }
}
