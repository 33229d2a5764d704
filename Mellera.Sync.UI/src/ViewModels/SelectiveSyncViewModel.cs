/*
 * Lets the user choose which subfolders of either the home root or the common (team) root are
 * excluded from sync, and writes that choice back through the sync manager. LoadViewModelData
 * picks the remote root folder and the matching local sync folder, reads that folder's current
 * exclusions from the local store, and hands both to the nested ExcludeFoldersViewModel.
 * SaveCommand later reads that view model's ExcludedFolders and applies them to the same
 * SyncFolder, so a load must come before a save.
 */
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Extensions;
using Mellera.Api4.Wrapper.Services;
using Mellera.Sync.Common.BaseClasses;
using Mellera.Sync.Common.Dao;
using Mellera.Sync.Common.Entities;
using Mellera.Sync.Common.Extensions;
using Mellera.Sync.Interfaces;
using Mellera.Sync.UI.Assemblers;
using Mellera.Sync.UI.Utils;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Mellera.Sync.UI.ViewModels
{
	public class SelectiveSyncViewModel : ViewModelBase
	{
		private readonly IInternalClientService m_InternalClientService;
		private readonly ISettingsService m_SettingsService;
		private readonly ISyncManager m_SyncManager;
		private readonly ISyncFolderDao m_SyncFolderDao;

		public ExcludeFoldersViewModel ExcludeFoldersViewModel { get; private set; }

		public ICommand Save { get; private set; }

		/// <summary>
		/// Local sync folder picked by LoadViewModelData; SaveImplementation applies the exclusions
		/// to this same instance.
		/// </summary>
		public ISyncFolder SyncFolder { get; private set; }

		/// <summary>
		/// Public used only for design-time data load.
		/// </summary>
		public SelectiveSyncViewModel()
		{
			// The parameterless constructor leaves every service field null, so it may only be
			// used by the designer.
			if (!this.IsInDesignTime()) { throw new ArgumentException("Design time ctor used out of design time."); }

			this.LoadDesignTimeData();
		}

		public SelectiveSyncViewModel(ExcludeFoldersViewModel excludeFoldersViewModel, IInternalClientService internalClientService, ISettingsService settingsService, ISyncFolderDao syncFolderDao, ISyncManager syncManager)
		{
			m_InternalClientService = internalClientService ?? throw new ArgumentNullException(nameof(internalClientService));
			m_SettingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
			m_SyncManager = syncManager ?? throw new ArgumentNullException(nameof(syncManager));
			m_SyncFolderDao = syncFolderDao ?? throw new ArgumentNullException(nameof(syncFolderDao));

			//set view models
			this.ExcludeFoldersViewModel = excludeFoldersViewModel ?? throw new ArgumentNullException(nameof(excludeFoldersViewModel));

			//set commands
			this.Save = new SaveCommand(this);
		}

		#region Load/Save

		/// <summary>
		/// The busy state is raised first and always cleared in finally. A failure from the
		/// settings service, the DAO or the nested load is reported through OnViewModelError rather
		/// than thrown to the caller. isTeam true selects the common root and common home folder;
		/// false selects the personal home pair.
		/// </summary>
		internal async Task LoadViewModelData(bool isTeam)
		{
			try
			{
				//set instance busy
				OnViewModelWorking();

				//get folder
				RootFolder folder;
				if (isTeam)
				{
					folder = await m_SettingsService.GetCommonRootFolder();
					this.SyncFolder = m_SyncFolderDao.GetCommonHomeFolder();
				}
				else
				{
					folder = await m_SettingsService.GetHomeRootFolder();
					this.SyncFolder = m_SyncFolderDao.GetSyncHomeFolder();
				}

				//get exclude folders from local db
				var excludefolders = this.SyncFolder.GetExcludeFolders(m_SyncFolderDao);

				//set view model data for folder selection
				await this.ExcludeFoldersViewModel.LoadViewModelData(folder, excludefolders);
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

		private async Task SaveImplementation()
		{
			try
			{
				//set instance busy
				OnViewModelWorking();

				//save sync folder exclude folders
				var excludefolders = ExcludeFolderAssembler.Convert(this.ExcludeFoldersViewModel.ExcludedFolders);
				// SetExcludeFolders is synchronous, so it runs on a pool task to keep the calling
				// thread free. Its exceptions surface at the await and reach the catch below.
				await Task.Factory.StartNew(() =>
				{
					m_SyncManager.SetExcludeFolders(this.SyncFolder, excludefolders);
				});

				//fire viewmodel saved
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


		#endregion

		#region DesignTimeData

		private void LoadDesignTimeData()
		{
			this.ExcludeFoldersViewModel = new ExcludeFoldersViewModel();
		}


		#endregion

		#region Commands

		private class SaveCommand : ICommand
		{
			private readonly SelectiveSyncViewModel m_ViewModel;

			public SaveCommand(SelectiveSyncViewModel viewModel)
			{
				m_ViewModel = viewModel;
				// Raises CanExecuteChanged again on any property change of the owning view model,
				// so bound controls query CanExecute again.
				m_ViewModel.PropertyChanged += (s, e) =>
				{
					if (CanExecuteChanged != null)
					{
						CanExecuteChanged(this, EventArgs.Empty);
					}
				};
			}

			public bool CanExecute(object parameter)
			{
				return (m_ViewModel != null);
			}

			public event EventHandler CanExecuteChanged;

			/// <summary>
			/// ICommand requires async void here. SaveImplementation catches its own exceptions, so
			/// none escape from this call.
			/// </summary>
			public async void Execute(object parameter)
			{
				await m_ViewModel.SaveImplementation();
			}
		}


		#endregion
	}
}
