/*
 * Drives a dialog for sharing one local synced file or folder. LoadViewModelData maps the local
 * path to a remote path, fetches that remote file and gets a share for it from the share service.
 * It then copies the share's settings into bindable properties. The nested Save, Remove and
 * GoToShare commands hold this view model and re-check CanExecute on every PropertyChanged; they
 * call private methods that push the edited settings back, delete the share or open its URL. Each
 * of those operations is wrapped by OnViewModelWorking and OnViewModelWorkCompleted, and failures
 * go to OnViewModelError. LoadViewModelData must succeed first, because it sets ShareId and
 * IsViewModelLoaded, which enable the commands.
 */
namespace Mellera.Sync.UI.ViewModels
{
    using log4net;
    using Mellera.Api4.Wrapper.Entities;
    using Mellera.Api4.Wrapper.Services;
    using Mellera.Sync.BaseResources;
    using Mellera.Sync.Common;
    using Mellera.Sync.Common.BaseClasses;
    using Mellera.Sync.Common.Entities;
    using Mellera.Sync.Common.Helpers;
    using Mellera.Sync.UI.Utils;
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Input;

    public class ShareViewModel : ViewModelBase
    {
        #region Members

        /// <summary>
        /// Injected through the public constructor and left unset by the design-time constructor,
        /// so only an instance built with services can load, save or remove.
        /// </summary>
        private readonly IFileShareService m_FileShareService;
        private readonly IFilesService m_FileService;
        private readonly ISettingsService m_SettingsService;

        /// <summary>
        /// log4net logger named after the declaring type, found by reflection on the current
        /// method; used only for clipboard failures during save.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private string m_Name;
        private bool m_IsDirectory;
        private string m_ShareUrl = string.Empty;
        private bool m_UseAllowUpload;
        private bool m_UseNotify;
        private bool m_UseHideContent;
        private bool m_UsePassword;
        private bool m_UseAccessCounter;
        private bool m_UseAccessDeadline;
        /// <summary>
        /// The string fields start empty rather than null, so CanExecute's checks and Save's
        /// Replace/Split on NotifyEmailAddresses have a string to work on before anything is
        /// loaded.
        /// </summary>
        private string m_NotifyEmailAddresses = string.Empty;
        private string m_Password = string.Empty;
        private int m_AccessCounter;
        /// <summary>
        /// Starts at construction time and keeps that value after loading unless the loaded share
        /// has a deadline, so enabling the deadline shows today by default.
        /// </summary>
        private DateTime m_AccessDeadline = DateTime.Now;
        private bool m_IsViewModelLoaded;

        #endregion

        #region Properties

        public ICommand Remove { get; set; }

        public ICommand Save { get; set; }

        public ICommand GoToShare { get; set; }

        public string Name
        {
            get
            {
                return this.m_Name;
            }
            set
            {
                if (this.m_Name != value)
                {
                    this.m_Name = value;
                    this.RaisePropertyChanged(() => this.Name);
                }
            }
        }

        public bool IsDirectory
        {
            get
            {
                return this.m_IsDirectory;
            }
            set
            {
                if (this.m_IsDirectory != value)
                {
                    this.m_IsDirectory = value;
                    this.RaisePropertyChanged(() => this.IsDirectory);
                }
            }
        }

        public string ShareUrl
        {
            get
            {
                return this.m_ShareUrl;
            }

            set
            {
                if (this.m_ShareUrl != value)
                {
                    this.m_ShareUrl = value;
                    this.RaisePropertyChanged(() => this.ShareUrl);
                }
            }
        }

        /// <summary>
        /// Turning it back on does not restore UseNotify or UseHideContent. LoadViewModelData
        /// relies on this by assigning UseAllowUpload before those two.
        /// </summary>
        public bool UseAllowUpload
        {
            get
            {
                return this.m_UseAllowUpload;
            }
            set
            {
                if (this.m_UseAllowUpload != value)
                {
                    this.m_UseAllowUpload = value;
                    this.RaisePropertyChanged(() => this.UseAllowUpload);

                    // In case if it's on false, force the dependent others to false too
                    if (value == false)
                    {
                        this.UseNotify = false;
                        this.UseHideContent = false;
                    }
                }
            }
        }

        public bool UseNotify
        {
            get
            {
                return this.m_UseNotify;
            }
            set
            {
                if (this.m_UseNotify != value)
                {
                    this.m_UseNotify = value;
                    this.RaisePropertyChanged(() => this.UseNotify);
                }
            }
        }

        public bool UseHideContent
        {
            get
            {
                return this.m_UseHideContent;
            }
            set
            {
                if (this.m_UseHideContent != value)
                {
                    this.m_UseHideContent = value;
                    this.RaisePropertyChanged(() => this.UseHideContent);
                }
            }
        }

        public bool UsePassword
        {
            get
            {
                return this.m_UsePassword;
            }
            set
            {
                if (this.m_UsePassword != value)
                {
                    this.m_UsePassword = value;
                    this.RaisePropertyChanged(() => this.UsePassword);
                }
            }
        }

        public bool UseAccessCounter
        {
            get
            {
                return this.m_UseAccessCounter;
            }
            set
            {
                if (this.m_UseAccessCounter != value)
                {
                    this.m_UseAccessCounter = value;
                    this.RaisePropertyChanged(() => this.UseAccessCounter);
                }
            }
        }

        public bool UseAccessDeadline
        {
            get
            {
                return this.m_UseAccessDeadline;
            }
            set
            {
                if (this.m_UseAccessDeadline != value)
                {
                    this.m_UseAccessDeadline = value;
                    this.RaisePropertyChanged(() => this.UseAccessDeadline);
                }
            }
        }

        public string NotifyEmailAddresses
        {
            get
            {
                return this.m_NotifyEmailAddresses;
            }
            set
            {
                if (this.m_NotifyEmailAddresses != value)
                {
                    this.m_NotifyEmailAddresses = value;
                    this.RaisePropertyChanged(() => this.NotifyEmailAddresses);
                }
            }
        }

        public string Password
        {
            get
            {
                return this.m_Password;
            }
            set
            {
                if (this.m_Password != value)
                {
                    this.m_Password = value;
                    this.RaisePropertyChanged(() => this.Password);
                }
            }
        }

        public int AccessCounter
        {
            get
            {
                return this.m_AccessCounter;
            }
            set
            {
                if (this.m_AccessCounter != value)
                {
                    this.m_AccessCounter = value;
                    this.RaisePropertyChanged(() => this.AccessCounter);
                }
            }
        }

        public DateTime AccessDeadline
        {
            get
            {
                return this.m_AccessDeadline;
            }
            set
            {
                if (this.m_AccessDeadline != value)
                {
                    this.m_AccessDeadline = value;
                    this.RaisePropertyChanged(() => this.AccessDeadline);
                }
            }
        }

        /// <summary>
        /// Identity of the share returned during load; Save and Remove send it to the share
        /// service, and it is Guid.Empty until a load succeeds.
        /// </summary>
        private Guid ShareId { get; set; }

        /// <summary>
        /// Set to true only at the end of a successful load; all three commands report CanExecute
        /// false until then.
        /// </summary>
        public bool IsViewModelLoaded
        {
            get
            {
                return this.m_IsViewModelLoaded;
            }
            set
            {
                if (this.m_IsViewModelLoaded != value)
                {
                    this.m_IsViewModelLoaded = value;
                    this.RaisePropertyChanged(() => this.IsViewModelLoaded);
                }
            }
        }
        #endregion

        /// <summary>
        /// Design-time constructor: throws ArgumentException when IsInDesignTime reports false, and
        /// creates no services or commands.
        /// </summary>
        public ShareViewModel()
        {
            if (!this.IsInDesignTime())
            {
                throw new ArgumentException("Design time ctor used out of design time.");
            }

            this.LoadDesignTimeData();
        }

        /// <summary>
        /// Each of the three stored services is required and a null one throws
        /// ArgumentNullException. The commands are created here and subscribe to this instance's
        /// PropertyChanged.
        /// </summary>
        public ShareViewModel(
            IFileShareService fileShareService,
            IFilesService fileService,
            ISettingsService settingsService,
            IInternalClientService internalClientService)
        {
            this.m_FileShareService = fileShareService ?? throw new ArgumentNullException(nameof(fileShareService));
            this.m_FileService = fileService ?? throw new ArgumentNullException(nameof(fileService));
            this.m_SettingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));

            this.Remove = new RemoveCommand(this);
            this.Save = new SaveCommand(this);
            this.GoToShare = new GoToShareCommand(this);
        }

        /// <summary>
        /// Fills the properties from the share for localPath. Any exception, from path mapping, the
        /// settings, file or share services, is caught and passed to OnViewModelError. In that case
        /// IsViewModelLoaded is not set by this call.
        /// </summary>
        public async System.Threading.Tasks.Task LoadViewModelData(string localPath)
        {
            try
            {
                this.OnViewModelWorking();

                // Load the current share setup
                this.Name = System.IO.Path.GetFileName(localPath);
                // False both for plain files and for paths that no longer exist.
                this.IsDirectory = System.IO.Directory.Exists(localPath);

                var fileShare = await this.ShareFileAsync(localPath);

                // First load access rules
                this.UseAccessCounter = fileShare.AccessLimit > 0;
                // A positive limit turns the counter on; zero or negative, including the -1 Save
                // sends when the counter is off, turns it off and shows 0.
                this.AccessCounter = this.UseAccessCounter ? fileShare.AccessLimit : 0;
             
                // A deadline counts as set only when it is after the Unix epoch. The
                // DateTime.MinValue that Save sends for "no deadline" fails this test. The stored
                // value is converted to local time for display.
                this.UseAccessDeadline = fileShare.AccessUntil > new DateTime(1970, 1, 1, 0, 0, 0);
                if (this.UseAccessDeadline)
                {
                    this.AccessDeadline = fileShare.AccessUntil.ToLocalTime();
                }

                // Now continue by loading the upload rules
                this.UseAllowUpload = fileShare.AllowUpload;

                // UsePassword follows whether a password is present, and the password itself is
                // copied as returned.
                this.UsePassword = !string.IsNullOrEmpty(fileShare.Password);
                this.Password = fileShare.Password;

                // UseHideContent and UseNotify are assigned after UseAllowUpload because a false
                // UseAllowUpload clears them. Set earlier, the loaded values would be wiped.
                this.UseHideContent = fileShare.UploadHideContents;

                // Addresses are joined with ';', the same separator Save splits on, so
                // ["a@x","b@x"] shows as "a@x;b@x" and round-trips.
                this.UseNotify = fileShare.UploadNotificationEmails.Count() > 0;
                this.NotifyEmailAddresses = string.Join(";", fileShare.UploadNotificationEmails);

                // Finally save the share url
                this.ShareId = fileShare.Id;
                this.ShareUrl = fileShare.Url;

                // Reached only when every step above succeeded; raising this property enables the
                // commands through their PropertyChanged handlers.
                this.IsViewModelLoaded = true;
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

        /// <summary>
        /// Sends the dialog's current settings for ShareId to the share service, then copies
        /// ShareUrl to the clipboard. OnViewModelSaved runs only when the update call returned
        /// without throwing. Any update failure goes to OnViewModelError instead.
        /// </summary>
        private async System.Threading.Tasks.Task SaveImplementationAsync()
        {
            try
            {
                // The request built below sends -1 for an unused limit and DateTime.MinValue for
                // an unused deadline. A deadline runs to the end of the chosen day: 14:30 local
                // becomes that day's 23:59:59 local, then UTC. Notification emails have spaces
                // removed before splitting, so "a@x; b@x" becomes ["a@x","b@x"]; a trailing ';'
                // leaves an empty last entry. MediaAllowDownload, Message and SentToEmails are
                // fixed values.
                this.OnViewModelWorking();

                // Fetch the UpdateShareRequest from the UI's current state
                var updateShareRequest = new UpdateShareRequest()
                {
                    AccessLimit = this.UseAccessCounter ? this.AccessCounter : -1,
                    AccessUntil = (this.UseAccessDeadline) ? this.AccessDeadline.Date.AddDays(1).AddSeconds(-1).ToUniversalTime() : DateTime.MinValue,
                    AllowUpload = this.UseAllowUpload,
                    MediaAllowDownload = false,
                    Message = string.Empty,
                    AuthMethod = (this.UsePassword) ? ShareAuthMethod.Password : ShareAuthMethod.None,
                    Password = (this.UsePassword) ? this.Password : string.Empty,
                    SentToEmails = new string[0],
                    UploadHideContents = this.UseHideContent,
                    UploadNotificationEmails = (this.UseNotify) ? this.NotifyEmailAddresses.Replace(" ", string.Empty).Split(';') : new string[0]
                };

                // Actually update the share
                await this.m_FileShareService.UpdateShareAsync(this.ShareId, updateShareRequest);

                // Finally save the share url in the clipboard
                try
                {
                    // Kept in its own try so a clipboard failure is only logged and the save still
                    // counts as completed.
                    Clipboard.SetText(ShareUrl);
                }
                catch (Exception ex)
                {
                    Logger.Error("Could not set share url in clipboard.", ex);
                }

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

        /// <summary>
        /// Deletes the share identified by ShareId and reports success through OnViewModelSaved,
        /// the same notification Save uses. The properties keep their loaded values afterwards.
        /// </summary>
        private async System.Threading.Tasks.Task RemoveImplementationAsync()
        {
            try
            {
                this.OnViewModelWorking();

                await this.m_FileShareService.DeleteShareAsync(this.ShareId);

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

        /// <summary>
        /// Synchronous: hands ShareUrl to ApplicationHelper.LaunchUrl inside the same
        /// working/error/completed wrapping as the async operations.
        /// </summary>
        private void GoToShareImplementation()
        {
            try
            {
                this.OnViewModelWorking();

                ApplicationHelper.LaunchUrl(this.ShareUrl);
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

        /// <summary>
        /// Maps a local path inside a sync folder to its remote path and returns the share the
        /// service creates for that remote file's id. Team sync folders resolve against the Common
        /// root and other sync folders against the Files root.
        /// </summary>
        private async System.Threading.Tasks.Task<SGFileShare> ShareFileAsync(string path)
        {
            var syncFolder = SyncFolderHelper.GetSyncFolderFromFilePath(path);
            var syncFolderType = (syncFolder.IsTeam) ? RootFolderType.Common : RootFolderType.Files;
            // Example: sync folder "C:\Sync" and path "C:\Sync\Docs\a.txt" give "/Docs/a.txt",
            // which is then appended to the root's path.
            var relativePath = path.Replace(syncFolder.LocalPath, string.Empty).Replace("\\", "/");

            var roots = await this.m_SettingsService.GetRootFoldersAsync();
            // Single throws InvalidOperationException unless exactly one root has the wanted type;
            // LoadViewModelData's catch turns that into a view model error.
            var rootPath = roots.Single(r => r.RootFolderType.Equals(syncFolderType)).Path;
            var remoteFilePath = rootPath + relativePath;

            var sgFileObject = await this.m_FileService.GetFileAsync(remoteFilePath);

            return await this.m_FileShareService.CreateShareByIdAsync(sgFileObject.Id);
        }

        /// <summary>
        /// Intentionally empty; the design-time constructor only needs the default field values.
        /// </summary>
        private void LoadDesignTimeData()
        {
        }

        #region Command Classes

        /// <summary>
        /// Enables Save only when the loaded settings are consistent and re-evaluates that on every
        /// property change of the view model.
        /// </summary>
        private class SaveCommand : System.Windows.Input.ICommand
        {
            private readonly ShareViewModel m_ViewModel;

            public SaveCommand(ShareViewModel viewModel)
            {
                this.m_ViewModel = viewModel;
                this.m_ViewModel.PropertyChanged += this.ViewModel_PropertyChanged;
            }

            /// <summary>
            /// Any property change, not only the ones CanExecute reads, raises CanExecuteChanged so
            /// bound controls re-query.
            /// </summary>
            private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                if (this.CanExecuteChanged != null)
                {
                    this.CanExecuteChanged(this, EventArgs.Empty);
                }
            }

            /// <summary>
            /// Rules: loaded, a non-empty password when UsePassword is on, a non-empty address list
            /// when UseNotify is on, and a limit of at least 1 when the counter is on. For example,
            /// UseAccessCounter with AccessCounter 0 disables Save.
            /// </summary>
            public bool CanExecute(object parameter)
            {
                if (this.m_ViewModel == null)
                {
                    return false;
                }

                if (!this.m_ViewModel.IsViewModelLoaded)
                {
                    return false;
                }

                if (this.m_ViewModel.UsePassword && string.IsNullOrEmpty(this.m_ViewModel.Password))
                {
                    return false;
                }

                if (this.m_ViewModel.UseNotify && string.IsNullOrEmpty(this.m_ViewModel.NotifyEmailAddresses))
                {
                    return false;
                }

                if (this.m_ViewModel.UseAccessCounter && this.m_ViewModel.AccessCounter < 1)
                {
                    return false;
                }

                return true;
            }

            public event EventHandler CanExecuteChanged;

            /// <summary>
            /// async void is required by ICommand. SaveImplementationAsync catches its own
            /// exceptions, so none reach this handler.
            /// </summary>
            public async void Execute(object parameter)
            {
                await this.m_ViewModel.SaveImplementationAsync();
            }
        }

        /// <summary>
        /// Enabled once the share is loaded; removal asks for confirmation first.
        /// </summary>
        private class RemoveCommand : System.Windows.Input.ICommand
        {
            private readonly ShareViewModel m_ViewModel;

            public RemoveCommand(ShareViewModel viewModel)
            {
                this.m_ViewModel = viewModel;
                this.m_ViewModel.PropertyChanged += this.ViewModel_PropertyChanged;
            }

            private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                if (this.CanExecuteChanged != null)
                {
                    this.CanExecuteChanged(this, EventArgs.Empty);
                }
            }

            public bool CanExecute(object parameter)
            {
                if (this.m_ViewModel == null)
                {
                    return false;
                }

                if (!this.m_ViewModel.IsViewModelLoaded)
                {
                    return false;
                }

                return true;
            }

            public event EventHandler CanExecuteChanged;

            /// <summary>
            /// The dialog defaults to No, and only an explicit Yes deletes the share.
            /// </summary>
            public async void Execute(object parameter)
            {
                if (MessageBox.Show(
                    ResourceHelper.MessageBox_RemoveShareMessage,
                    ResourceHelper.MessageBox_RemoveShareCaption,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    await this.m_ViewModel.RemoveImplementationAsync();
                }
            }
        }

        /// <summary>
        /// Enabled once the share is loaded, since ShareUrl is empty before that.
        /// </summary>
        private class GoToShareCommand : System.Windows.Input.ICommand
        {
            private readonly ShareViewModel m_ViewModel;

            public GoToShareCommand(ShareViewModel viewModel)
            {
                this.m_ViewModel = viewModel;
                this.m_ViewModel.PropertyChanged += this.ViewModel_PropertyChanged;
            }

            private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                if (this.CanExecuteChanged != null)
                {
                    this.CanExecuteChanged(this, EventArgs.Empty);
                }
            }

            public bool CanExecute(object parameter)
            {
                if (this.m_ViewModel == null)
                {
                    return false;
                }

                if (!this.m_ViewModel.IsViewModelLoaded)
                {
                    return false;
                }

                return true;
            }

            public event EventHandler CanExecuteChanged;

            /// <summary>
            /// Runs synchronously; GoToShareImplementation handles its own errors.
            /// </summary>
            public void Execute(object parameter)
            {
                this.m_ViewModel.GoToShareImplementation();
            }
        }
        #endregion
    }
}
