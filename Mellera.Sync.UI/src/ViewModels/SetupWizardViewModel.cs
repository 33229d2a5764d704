/*
 * Drives a five-step setup wizard. It holds the ordered step view models and moves between them
 * with Previous and Next commands, skipping any step that reports it need not be shown. On Finish
 * it creates the sync folders and applies the collected exclusions inside one transaction. All
 * steps share a single WizardContextObject: each step receives it on load and writes its values
 * into it from NextStepImplementation, and FinishImplementation reads the collected values.
 * ActiveWizardStep follows the step being processed, while VisableWizardStep changes only once
 * navigation has settled.
 */
using Mellera.Sync.Common.BaseClasses;
using Mellera.Sync.Common.Dao;
using Mellera.Sync.Common.Entities;
using Mellera.Sync.UI.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Transactions;
using System.Windows.Input;
using Mellera.Sync.Common.Extensions;
using Mellera.Sync.UI.ViewModels.SetupWizard;
using Mellera.Sync.Interfaces;

namespace Mellera.Sync.UI.ViewModels
{
	public class SetupWizardViewModel : ViewModelBase
	{
		#region Fields & properties

		private WizardStep m_ActiveWizardStep;
		/// <summary>
		/// Unlike m_ActiveWizardStep, which passes through skipped steps during navigation, this
		/// field is assigned only the step that navigation finally stops on.
		/// </summary>
		private WizardStep m_VisableWizardStep;
		private ISyncManager m_SyncManager;
		private ISyncFolderDao m_SyncFolderDao;

		/// <summary>
		/// Step view models in WizardStep order; FinishCommand validates every entry.
		/// </summary>
		private readonly IReadOnlyList<IWizardStepViewModel> m_SubViewModels;

		/// <summary>
		/// The values double as indexes into WizardStepList, so they must stay consecutive from
		/// zero in display order. Navigation computes the next step as (int)step + 1.
		/// </summary>
		public enum WizardStep : int
		{
			LicenseStep = 0,
			SyncFolderLocation = 1,
			SelectiveSyncHome = 2,
			SelectiveSyncCommon = 3,
			Summary = 4
		}

		/// <summary>
		/// Enum.GetValues returns the values sorted by numeric value, so index i holds the step
		/// whose value is i; for example, WizardStepList[2] is SelectiveSyncHome.
		/// </summary>
		public static readonly IList<WizardStep> WizardStepList = Enum.GetValues(typeof(WizardStep)).Cast<WizardStep>().ToList();

		public IWizardContextObject ContextObject { get; private set; }

		public LicenseViewModel LicenseViewModel
		{
			get;
			private set;
		}

		public WizardStepSyncFolderLocationViewModel SyncFolderLocationViewModel
		{
			get;
			private set;
		}

		/// <summary>
		/// These two properties use the SelectiveSyncViewModel in the SetupWizard namespace, a
		/// different type from Mellera.Sync.UI.ViewModels.SelectiveSyncViewModel.
		/// </summary>
		public SetupWizard.SelectiveSyncViewModel SelectiveSyncHomeViewModel
		{
			get;
			private set;
		}

		public SetupWizard.SelectiveSyncViewModel SelectiveSyncCommonViewModel
		{
			get;
			private set;
		}

		public SummaryViewModel SummaryViewModel
		{
			get;
			private set;
		}

		public ICommand Previous { get; set; }

		public ICommand Next { get; set; }
		public ICommand Finish { get; set; }

		public WizardStep ActiveWizardStep
		{
			get { return m_ActiveWizardStep; }
			set
			{
				m_ActiveWizardStep = value;
				RaisePropertyChanged(() => ActiveWizardStep);
			}
		}

		public WizardStep VisableWizardStep
		{
			get
			{
				return m_VisableWizardStep;
			}
			set
			{
				// The recursive navigation paths each assign this while unwinding; the equality
				// check stops repeated notifications for the same step.
				if (m_VisableWizardStep != value)
				{
					m_VisableWizardStep = value;
					RaisePropertyChanged(() => VisableWizardStep);
				}
			}
		}

		public WizardStep LastWizardStep
		{
			get
			{
				return WizardStepList.Last();
			}
		}

		public ISyncManager SyncManager
		{
			get { return m_SyncManager; }
			set
			{
				m_SyncManager = value;
				RaisePropertyChanged(() => this.SyncManager);
			}
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Public used only for design-time data load.
		/// </summary>
		public SetupWizardViewModel()
		{
			if (!this.IsInDesignTime()) { throw new ArgumentException("Design time ctor used out of design time."); }

			this.LoadDesignTimeData();
		}

		public SetupWizardViewModel(ISyncManager syncManager, ISyncFolderDao syncFolderDao, LicenseViewModel licenseViewModel, WizardStepSyncFolderLocationViewModel syncFolderLocationViewModel, SetupWizard.SelectiveSyncViewModel selectiveSyncHomeViewModel, SetupWizard.SelectiveSyncViewModel selectiveSyncCommonViewModel, SummaryViewModel summaryViewModel)
		{
			m_SyncManager = syncManager ?? throw new ArgumentNullException(nameof(syncManager));
			m_SyncFolderDao = syncFolderDao ?? throw new ArgumentNullException(nameof(syncFolderDao));

			// List order must match the WizardStep values. The sub view models are assigned here
			// before the commands are built because NextCommand subscribes to their
			// PropertyChanged.
			m_SubViewModels = new List<IWizardStepViewModel>()
			{
				//set view models
				(this.LicenseViewModel = licenseViewModel ?? throw new ArgumentNullException(nameof(licenseViewModel))),
				(this.SyncFolderLocationViewModel = syncFolderLocationViewModel ?? throw new ArgumentNullException(nameof(syncFolderLocationViewModel))),
				(this.SelectiveSyncHomeViewModel = selectiveSyncHomeViewModel ?? throw new ArgumentNullException(nameof(selectiveSyncHomeViewModel))),
				(this.SelectiveSyncCommonViewModel = selectiveSyncCommonViewModel ?? throw new ArgumentNullException(nameof(selectiveSyncCommonViewModel))),
				(this.SummaryViewModel = summaryViewModel ?? throw new ArgumentNullException(nameof(summaryViewModel)))
			};

			// Both are instances of the same step type; IsCommon tells them apart.
			this.SelectiveSyncHomeViewModel.IsCommon = false;
			this.SelectiveSyncCommonViewModel.IsCommon = true;

			// A new context starts with empty exclusion lists; ComputerName and SyncFolderLocation
			// stay null until their steps commit.
			this.ContextObject = new WizardContextObject();

			//set commands
			this.Previous = new PreviousCommand(this);
			this.Next = new NextCommand(this);
			this.Finish = new FinishCommand(this);
		}

		#endregion

		#region Load/Save

		/// <summary>
		/// ActiveWizardStep starts at its default, LicenseStep, so the first load targets the
		/// license step.
		/// </summary>
		internal async Task LoadViewModelData()
		{
			try
			{
				//set instance busy
				OnViewModelWorking();

				await GetActiveViewModel().LoadViewModelData(this.ContextObject);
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
		/// Commits the current step, advances one index, and loads the new step; if that step
		/// reports it should not be shown, the method recurses to commit it and pass over it.
		/// Example: from LicenseStep the name is stored and SyncFolderLocation loads its default
		/// path. If that path exists on a fixed drive, the recursion commits it and lands on
		/// SelectiveSyncHome, and VisableWizardStep becomes SelectiveSyncHome. On the last step
		/// nextStepIndex equals the count, so the step does not change.
		/// </summary>
		private async Task NextImplementation()
		{
			try
			{
				//set instance busy
				OnViewModelWorking();

				await GetActiveViewModel().NextStepImplementation();

				var stepCount = WizardStepList.Count();
				var nextStepIndex = (int)m_ActiveWizardStep + 1;
				if (nextStepIndex < stepCount)
				{
					ActiveWizardStep = WizardStepList[nextStepIndex];

					await GetActiveViewModel().LoadViewModelData(this.ContextObject);

					// Skip step if it shuldnt be shown
					if (!await GetActiveViewModel().ShouldBeShownAsync())
					{
						await this.NextImplementation();
					}

					VisableWizardStep = ActiveWizardStep;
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
		/// Walks back one index, skipping steps that report they should not be shown; it neither
		/// commits nor reloads steps. The recursion stops at the first step, where
		/// newActiveStepIndex becomes -1.
		/// </summary>
		private async Task PreviousImplementation()
		{
			int newActiveStepIndex = (int)m_ActiveWizardStep - 1;
			if (newActiveStepIndex >= 0)
			{
				ActiveWizardStep = WizardStepList[newActiveStepIndex];

				// Skip step if it shuldnt be shown
				if (!await GetActiveViewModel().ShouldBeShownAsync())
				{
					await this.PreviousImplementation();
				}

				VisableWizardStep = ActiveWizardStep;
			}
		}

		/// <summary>
		/// Commits the active step first so the context holds the last step's values. The ambient
		/// transaction has async flow enabled so it survives the awaits inside it. If anything
		/// throws before Complete, the scope is disposed without completion and rolled back, and
		/// the error goes to OnViewModelError.
		/// </summary>
		private async Task FinishImplementation()
		{
			try
			{
				//set instance busy
				OnViewModelWorking();

				await GetActiveViewModel().NextStepImplementation();

				using (var tx = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
				{
					await m_SyncManager.CreateSyncFolders(this.ContextObject.SyncFolderLocation, this.ContextObject.ComputerName, this.ContextObject.DoSyncCommon);

					ISyncFolder homeSyncFolder = m_SyncFolderDao.GetSyncHomeFolder();
					await Task.Factory.StartNew(() =>
					{
						m_SyncManager.SetExcludeFolders(homeSyncFolder, this.ContextObject.HomeExcludeFolders);
					});

					// Exclusions for the common folder are applied only when the DAO returns one
					// after CreateSyncFolders.
					ISyncFolder commonSyncFolder = m_SyncFolderDao.GetCommonHomeFolder();
					if (commonSyncFolder != null)
					{
						await Task.Factory.StartNew(() =>
						{
							m_SyncManager.SetExcludeFolders(commonSyncFolder, this.ContextObject.CommonExcludeFolders);

						});
					}

					// Commit
					tx.Complete();
				}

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

		#region Private methods

		/// <summary>
		/// Maps the active step to its view model; a value outside the enum throws
		/// NotImplementedException.
		/// </summary>
		private IWizardStepViewModel GetActiveViewModel()
		{
			switch (this.ActiveWizardStep)
			{
				case WizardStep.LicenseStep:
					return this.LicenseViewModel;
				case WizardStep.SyncFolderLocation:
					return this.SyncFolderLocationViewModel;
				case WizardStep.SelectiveSyncHome:
					return this.SelectiveSyncHomeViewModel;
				case WizardStep.SelectiveSyncCommon:
					return this.SelectiveSyncCommonViewModel;
				case WizardStep.Summary:
					return this.SummaryViewModel;
				default:
					throw new NotImplementedException();
			}
		}

		#endregion

		#region DesignTimeData

		private void LoadDesignTimeData()
		{
			if (this.IsInDesignTime())
			{
				//load view model design data
				this.LicenseViewModel = new LicenseViewModel();
				this.SelectiveSyncHomeViewModel = new SetupWizard.SelectiveSyncViewModel();
				this.SelectiveSyncCommonViewModel = new SetupWizard.SelectiveSyncViewModel();
				this.SummaryViewModel = new SummaryViewModel();
			}
		}

		#endregion

		#region Commands

		/// <summary>
		/// Command used to navigate to previous wizard page.
		/// </summary>
		private class PreviousCommand : ICommand
		{
			private readonly SetupWizardViewModel m_ViewModel;

			public PreviousCommand(SetupWizardViewModel viewModel)
			{
				m_ViewModel = viewModel;
				m_ViewModel.PropertyChanged += (s, e) =>
				{
					if (CanExecuteChanged != null)
					{
						CanExecuteChanged(this, EventArgs.Empty);
					}
				};
			}

			/// <summary>
			/// Disabled on the first step and while busy. The subscription above makes it
			/// re-evaluate whenever the wizard raises PropertyChanged.
			/// </summary>
			public bool CanExecute(object parameter)
			{
				if (m_ViewModel == null) { return false; }
				if ((SetupWizardViewModel.WizardStepList[0]).Equals(m_ViewModel.ActiveWizardStep)) { return false; }
				if (m_ViewModel.IsBusy) { return false; }

				return true;
			}

			public event EventHandler CanExecuteChanged;

			public async void Execute(object parameter)
			{
				await m_ViewModel.PreviousImplementation();
			}
		}

		/// <summary>
		/// Command used to navigate to next wizard page.
		/// </summary>
		private class NextCommand : ICommand
		{
			private readonly SetupWizardViewModel m_ViewModel;

			/// <summary>
			/// Listens to each step's PropertyChanged as well as the wizard's, so edits inside a
			/// step re-run IsFormDataValid through CanExecute.
			/// </summary>
			public NextCommand(SetupWizardViewModel viewModel)
			{
				m_ViewModel = viewModel;

				m_ViewModel.LicenseViewModel.PropertyChanged += ViewModel_PropertyChanged;
				m_ViewModel.SyncFolderLocationViewModel.PropertyChanged += ViewModel_PropertyChanged;
				m_ViewModel.SelectiveSyncHomeViewModel.PropertyChanged += ViewModel_PropertyChanged;
				m_ViewModel.SelectiveSyncCommonViewModel.PropertyChanged += ViewModel_PropertyChanged;
				m_ViewModel.SummaryViewModel.PropertyChanged += ViewModel_PropertyChanged;
				m_ViewModel.PropertyChanged += ViewModel_PropertyChanged;
			}

			private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				if (CanExecuteChanged != null)
				{
					CanExecuteChanged(this, EventArgs.Empty);
				}
			}

			/// <summary>
			/// Enabled only when the active step validates, the active step is not the last one,
			/// and no work is running.
			/// </summary>
			public bool CanExecute(object parameter)
			{
				if (m_ViewModel == null) { return false; }
				if (!m_ViewModel.GetActiveViewModel().IsFormDataValid()) { return false; }
				if (SetupWizardViewModel.WizardStepList[SetupWizardViewModel.WizardStepList.Count() - 1].Equals(m_ViewModel.ActiveWizardStep)) { return false; }
				if (m_ViewModel.IsBusy) { return false; }

				return true;
			}

			public event EventHandler CanExecuteChanged;

			public async void Execute(object parameter)
			{
				await m_ViewModel.NextImplementation();
			}
		}

		/// <summary>
		/// Command used to finish the wizard.
		/// </summary>
		private class FinishCommand : ICommand
		{
			private readonly SetupWizardViewModel m_ViewModel;

			public FinishCommand(SetupWizardViewModel viewModel)
			{
				m_ViewModel = viewModel;
				m_ViewModel.PropertyChanged += (s, e) =>
				{
					if (CanExecuteChanged != null)
					{
						CanExecuteChanged(this, EventArgs.Empty);
					}
				};
			}

			/// <summary>
			/// Enabled only on the last step, and only when every step in m_SubViewModels
			/// validates, not just the active one.
			/// </summary>
			public bool CanExecute(object parameter)
			{
				if (m_ViewModel == null) { return false; }
				if (!(SetupWizardViewModel.WizardStepList[SetupWizardViewModel.WizardStepList.Count() - 1]).Equals(m_ViewModel.ActiveWizardStep)) { return false; }

				// Check all steps - to make sure there are no errors
				if (m_ViewModel.m_SubViewModels.Any(v => !v.IsFormDataValid())) { return false; }

				if (m_ViewModel.IsBusy) { return false; }

				return true;
			}

			public event EventHandler CanExecuteChanged;

			public async void Execute(object parameter)
			{
				await m_ViewModel.FinishImplementation();
			}
		}

		#endregion

		/// <summary>
		/// Shared data bag passed to every step. The exclusion lists start empty so Finish can
		/// apply them even if a selective-sync step never assigned them.
		/// </summary>
		private class WizardContextObject : IWizardContextObject
		{
			public WizardContextObject()
			{
				this.HomeExcludeFolders = new List<string>();
				this.CommonExcludeFolders = new List<string>();
			}

			public string ComputerName { get; set; }

			public string SyncFolderLocation { get; set; }

			public IEnumerable<string> HomeExcludeFolders { get; set; }

			public IEnumerable<string> CommonExcludeFolders { get; set; }

			public bool DoSyncCommon { get; set; }
		}
	}
}
