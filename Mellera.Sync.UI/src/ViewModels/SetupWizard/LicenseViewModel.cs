/*
 * Wizard step that fills in the machine's computer name, requires it to be non-empty, and copies
 * it into the shared wizard context when the wizard moves on.
 */
using Mellera.Sync.Common.BaseClasses;
using Mellera.Sync.Common.Helpers;
using Mellera.Sync.UI.Utils;
using System;
using System.Threading.Tasks;

namespace Mellera.Sync.UI.ViewModels.SetupWizard
{
	public class LicenseViewModel : ViewModelBase, IWizardStepViewModel
	{
		#region Fields & properties

		private string m_ComputerName;

		public IWizardContextObject ContextObject { get; private set; }

		public string ComputerName
		{
			get { return m_ComputerName; }
			set
			{
				this.RaisePropertyChanging(() => this.ComputerName);
				m_ComputerName = value;
				this.RaisePropertyChanged(() => this.ComputerName);
			}
		}

		#endregion

		#region Load/Save

		public LicenseViewModel()
		{
			if (this.IsInDesignTime())
			{
				LoadDesignTimeData();
			}
		}

		/// <summary>
		/// This step is never skipped, unlike the folder-location step.
		/// </summary>
		public Task<bool> ShouldBeShownAsync()
		{
			return Task.FromResult(true);
		}

		/// <summary>
		/// Runs synchronously and returns a completed task. The name is read from the machine again
		/// on every load, and a failure goes to OnViewModelError instead of faulting the task.
		/// </summary>
		public Task LoadViewModelData(IWizardContextObject wizardContextObject)
		{
			try
			{
				//set instance busy
				OnViewModelWorking();

				this.ContextObject = wizardContextObject;
				this.ComputerName = ApplicationHelper.GetComputerName();
			}
			catch (Exception ex)
			{
				OnViewModelError(ex);
			}
			finally
			{
				OnViewModelWorkCompleted();
			}

			return Task.FromResult(0);
		}

		public bool IsFormDataValid()
		{
			if (string.IsNullOrEmpty(this.ComputerName))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Copies the edited name into the shared context, where the finish step reads it when it
		/// creates the sync folders.
		/// </summary>
		public Task NextStepImplementation()
		{
			var computerName = this.ComputerName;
			this.ContextObject.ComputerName = computerName;

			return Task.FromResult(0);
		}


		#endregion

		#region DesignTimeData

		private void LoadDesignTimeData()
		{
			this.ComputerName = ApplicationHelper.GetComputerName();
		}


		#endregion
	}
}
