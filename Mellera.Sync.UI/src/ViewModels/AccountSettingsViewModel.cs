/*
 * Backs the account settings screen. It loads the user name, licence name and the home and team
 * sync folders, and exposes three commands: unlink the account, move a sync folder, and choose
 * excluded folders. Each command is a nested ICommand that keeps a reference to this view model
 * and turns its parameter into a SyncFolderType before calling a private implementation. Each
 * implementation is wrapped in the base class's working/completed notifications, and any failure
 * goes to OnViewModelError. Moving a folder and choosing exclusions are handed to the view through
 * OnViewModelEditAsync; the move itself is done by MoveSyncFolderLocationImplementation. The
 * folder bindings stay null until LoadViewModelData has been awaited.
 */
using Mellera.Sync.Common.BaseClasses;
using Mellera.Sync.Common.Dto;
using Mellera.Sync.Common.Entities;
using Mellera.Sync.Common.Helpers;
using Mellera.Sync.Interfaces;
using Mellera.Sync.UI.Managers;
using Mellera.Sync.UI.Utils;
using log4net;
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Mellera.Api4.Wrapper.Services;

namespace Mellera.Sync.UI.ViewModels
{
    public class AccountSettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// A single logger named after this class, also used by the nested command classes.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Services

        /// <summary>
        /// Assigned only by the runtime constructor. After the design-time constructor these and
        /// the commands stay null.
        /// </summary>
        private readonly ISyncManager m_SyncManager;
        private readonly IUsersService m_UserService;

        #endregion

        #region Commands

        public ICommand UnlinkAccount { get; private set; }
        public ICommand MoveSyncFolder { get; private set; }
        public ICommand SelectExcludedFolders { get; private set; }

        #endregion

        #region Fields

        private ISyncFolder m_HomeSyncFolder;
        private ISyncFolder m_TeamSyncFolder;
        private string m_Username;
        private string m_ComputerName;

        #endregion

        #region Bindings

        /// <summary>
        /// Every setter in this region raises PropertyChanged. Because all three commands listen to
        /// that event, any assignment here makes each command raise CanExecuteChanged.
        /// </summary>
        public ISyncFolder HomeSyncFolder
        {
            get { return m_HomeSyncFolder; }
            set
            {
                RaisePropertyChanging(() => HomeSyncFolder);
                m_HomeSyncFolder = value;
                RaisePropertyChanged(() => HomeSyncFolder);
            }
        }

        public ISyncFolder TeamSyncFolder
        {
            get { return m_TeamSyncFolder; }
            set
            {
                RaisePropertyChanging(() => TeamSyncFolder);
                m_TeamSyncFolder = value;
                RaisePropertyChanged(() => TeamSyncFolder);
            }
        }

        public string Username
        {
            get { return m_Username; }
            set
            {
                RaisePropertyChanging(() => Username);
                m_Username = value;
                RaisePropertyChanged(() => Username);
            }
        }

        public string ComputerName
        {
            get { return m_ComputerName; }
            set
            {
                RaisePropertyChanging(() => ComputerName);
                m_ComputerName = value;
                RaisePropertyChanged(() => ComputerName);
            }
        }

        #endregion

        #region Constructors
        public AccountSettingsViewModel()
        {
            // Outside the designer this throws, so the parameterless path never produces a usable
            // instance.
            if (!this.IsInDesignTime()) throw new ArgumentException("Design time ctor used out of design time.");

            LoadDesignTimeData();
        }

        public AccountSettingsViewModel(ISyncManager syncManager, IUsersService userService)
        {
            m_SyncManager = syncManager ?? throw new ArgumentNullException($"{nameof(syncManager)}");
            m_UserService = userService ?? throw new ArgumentNullException($"{nameof(userService)}");

            // Each command subscribes to this view model's PropertyChanged in its constructor, so
            // the commands live as long as the view model.
            UnlinkAccount = new UnlinkAccountCommand(this);
            MoveSyncFolder = new MoveSyncFolderCommand(this);
            SelectExcludedFolders = new SelectExcludedFoldersCommand(this);
        }
        #endregion

        #region Data Loaders

        /// <summary>
        /// The result of GetMeAsync is discarded, and a failure is only logged, so the names and
        /// folders are still read afterwards.
        /// </summary>
        internal async Task LoadViewModelData()
        {
            try
            {
                await m_UserService.GetMeAsync(default(CancellationToken));
            }

            catch (Exception ex)
            {
                logger.Error("Atempt to refresh account info was unsuccessful.", ex);
            }

            Username = ApplicationHelper.GetUsername();
            ComputerName = ApplicationHelper.GetLicenseName();
            
            // Each lookup runs as its own task: the home lookup finishes before the team lookup
            // starts. Unlike the GetMeAsync call, an exception thrown here reaches the caller.
            HomeSyncFolder = await Task.Factory.StartNew(() => m_SyncManager.GetHomeSyncFolder());
            TeamSyncFolder = await Task.Factory.StartNew(() => m_SyncManager.GetTeamSyncFolder());
        }

        /// <summary>
        /// Runs the move as a task between the working and completed notifications. Success raises
        /// the saved notification, and any exception goes to OnViewModelError. The folder bindings
        /// are not re-read here; RefreshSyncFolders does that.
        /// </summary>
        internal async Task MoveSyncFolderLocationImplementation(ISyncFolder syncFolder, string toPath)
        {
            try
            {
                OnViewModelWorking();

                await Task.Factory.StartNew(() => { m_SyncManager.MoveSyncFolder(syncFolder, toPath); });
                
                OnViewModelSaved();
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

        /// <summary>
        /// Reads the folders again, for example after one was moved.
        /// </summary>
        internal void RefreshSyncFolders()
        {
            // Runs synchronously on the calling thread, unlike the task-based lookups in
            // LoadViewModelData.
            HomeSyncFolder = m_SyncManager.GetHomeSyncFolder();
            TeamSyncFolder = m_SyncManager.GetTeamSyncFolder();
        }
        #endregion

        #region Command Implementation

        /// <summary>
        /// RestartApp sits after the finally block, so it runs whether or not UnlinkAsync
        /// succeeded. For example, if the unlink throws, the error is reported, work is marked
        /// complete, and the app still restarts.
        /// </summary>
        private async Task UnlinkAccountImplementation()
        {
            try
            {
                OnViewModelWorking();
                await m_SyncManager.UnlinkAsync();
                OnViewModelSaved();
            }
            catch (Exception ex)
            {
                OnViewModelError(ex);
            }
            finally
            {
                OnViewModelWorkCompleted();
            }    

            App.RestartApp();

        }
        
        /// <summary>
        /// Only Home maps to HomeSyncFolerLocation; every other value goes to
        /// TeamSyncFolderLocation. An exception from the edit handler is reported through
        /// OnViewModelError.
        /// </summary>
        private async Task MoveSyncFolderImplementation(SyncFolderType foldertype)
        {
            try
            {
                OnViewModelWorking(); 

                if (foldertype == SyncFolderType.Home)
                {
                    await OnViewModelEditAsync(EditProperty.HomeSyncFolerLocation);
                }
                else
                {
                    await OnViewModelEditAsync(EditProperty.TeamSyncFolderLocation);
                }
                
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

        /// <summary>
        /// Unlike the move, both values are checked explicitly. Any other value, such as
        /// (SyncFolderType)5, throws ArgumentException, which the catch below reports.
        /// </summary>
        private async Task SelectExcludedFoldersImplementation(SyncFolderType foldertype)
        {
            try
            {
                OnViewModelWorking();

                if (foldertype.Equals(SyncFolderType.Home))
                {
                    await OnViewModelEditAsync(EditProperty.ExcludedHomeFolders);
                }
                else if (foldertype.Equals(SyncFolderType.Team))
                {
                    await OnViewModelEditAsync(EditProperty.ExcludedTeamFolders);
                }
                else
                {
                    throw new ArgumentException();
                }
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

        #endregion

        #region Design time

        /// <summary>
        /// Empty, so at design time every binding and command stays null.
        /// </summary>
        private void LoadDesignTimeData()
        {
        }

        #endregion

        #region Command Definitions

        /// <summary>
        /// CanExecute ignores the parameter and only checks that a view model is attached. Execute
        /// likewise ignores the parameter.
        /// </summary>
        private class UnlinkAccountCommand : ICommand
        {
            private readonly AccountSettingsViewModel m_ViewModel;

            public UnlinkAccountCommand(AccountSettingsViewModel viewModel)
            {
                m_ViewModel = viewModel;
                // Raised on every property change, whichever property it was.
                m_ViewModel.PropertyChanged +=
                (s, e) =>
                {
                    if (CanExecuteChanged != null)
                    {
                        CanExecuteChanged(this, EventArgs.Empty);
                    }
                };
            }

            public bool CanExecute(object parameter)
            {
                return m_ViewModel != null;
            }

            public event EventHandler CanExecuteChanged;

            public async void Execute(object parameter)
            {
                await m_ViewModel.UnlinkAccountImplementation();
            }
        }
        
        private class MoveSyncFolderCommand : ICommand
        {
            private readonly AccountSettingsViewModel m_ViewModel;

            public MoveSyncFolderCommand(AccountSettingsViewModel viewModel)
            {
                m_ViewModel = viewModel;
                m_ViewModel.PropertyChanged +=
                   (s, e) =>
                   {
                       if (CanExecuteChanged != null)
                       {
                           CanExecuteChanged(this, EventArgs.Empty);
                       }
                   };
            }

            public bool CanExecute(object parameter)
            {
                if(m_ViewModel == null) return false;
                // Enum.IsDefined accepts a name string, a SyncFolderType value or an int, so
                // "Home", SyncFolderType.Team and 1 pass, while "Other" and 2 fail. A parameter of
                // any other type makes IsDefined throw ArgumentException.
                if (parameter == null || !Enum.IsDefined(typeof(SyncFolderType), parameter))
                    return false;

                return true;
            }

            public event EventHandler CanExecuteChanged;

            public async void Execute(object parameter)
            {
                try
                {
                    // Parsing goes through ToString, so both "Team" and the int 1 (as "1") become
                    // Team. Execute does not call CanExecute, so a null parameter throws
                    // NullReferenceException here; that is logged rather than shown.
                    SyncFolderType foldertype = (SyncFolderType)Enum.Parse(typeof(SyncFolderType), parameter.ToString());

                    await m_ViewModel.MoveSyncFolderImplementation(foldertype);
                }
                catch (Exception e)
                {
                    logger.Error(e);
                }
            }
        }

        private class SelectExcludedFoldersCommand : ICommand
        {
            private readonly AccountSettingsViewModel m_ViewModel;


            public SelectExcludedFoldersCommand(AccountSettingsViewModel viewModel)
            {
                m_ViewModel = viewModel;
                m_ViewModel.PropertyChanged +=
                (s, e) =>
                {
                    if (CanExecuteChanged != null)
                    {
                        CanExecuteChanged(this, EventArgs.Empty);
                    }
                };
            }

            public bool CanExecute(object parameter)
            {
                if (m_ViewModel == null) return false;
                if (parameter == null || !Enum.IsDefined(typeof(SyncFolderType), parameter))
                    return false;

                return true;
            }

            public event EventHandler CanExecuteChanged;

            public async void Execute(object parameter)
            {
                try
                {
                    // Same parsing as the move command. Every exception, including a failed parse,
                    // is only logged.
                    SyncFolderType foldertype = (SyncFolderType)Enum.Parse(typeof(SyncFolderType), parameter.ToString());

                    await m_ViewModel.SelectExcludedFoldersImplementation(foldertype);
                }
                catch (Exception e)
                {
                    logger.Error(e);
                }
            }
        }

        #endregion

        #region Nested type: Sync Folder

        /// <summary>
        /// Plain settable implementation of ISyncFolder, visible only inside this view model.
        /// </summary>
        private class SyncFolder : ISyncFolder
        {
            public Guid LocalReplicaId { get; set; }
            public Guid RemoteReplicaId { get; set; }
            public string LocalPath { get; set; }
            public bool IsTeam { get; set; }
            public Guid RootFolderId { get; set; }            
        }
        
        #endregion

        #region Nested type: SyncFolderType

        /// <summary>
        /// Values are implicit: Home is 0 and Team is 1. These are the numbers the commands accept
        /// as parameters.
        /// </summary>
        public enum SyncFolderType
        {
            Home,
            Team
        }

        #endregion

        #region Nested type: EditProperty

        /// <summary>
        /// Passed to OnViewModelEditAsync to tell the view which setting to edit. The member names
        /// are used exactly as declared.
        /// </summary>
        public enum EditProperty
        {
            ExcludedHomeFolders,
            ExcludedTeamFolders,
            HomeSyncFolerLocation,
            TeamSyncFolderLocation
        }
        #endregion
    }
}
