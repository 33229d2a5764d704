/*
 * Wizard step that proposes a default sync folder path and checks that it is non-empty, an
 * existing directory, and on a fixed drive, setting a matching inline error message.
 * ShouldBeShownAsync returns the inverse of that check, so the step is skipped whenever the
 * default path already passes. The chosen path is copied into the shared context when the wizard
 * moves on.
 */
using Mellera.Sync.BaseResources;
using Mellera.Sync.Common.BaseClasses;
using Mellera.Sync.Common.Helpers;
using Mellera.Sync.UI.Utils;
using System.IO;
using System.Threading.Tasks;

namespace Mellera.Sync.UI.ViewModels.SetupWizard
{
	public class WizardStepSyncFolderLocationViewModel : ViewModelBase, IWizardStepViewModel
	{
		#region Fields & properties

		private string m_SyncFolderLocation;
		private string m_ErrorMessage;

		/// <summary>
		/// Set after the first load, so later loads keep the path the user already edited instead
		/// of resetting it to the default.
		/// </summary>
		private bool m_IsViewModelLoaded = false;

		public IWizardContextObject ContextObject { get; private set; }

		public string SyncFolderLocation
		{
			get { return m_SyncFolderLocation; }
			set
			{
				if (m_SyncFolderLocation != value)
				{
					this.RaisePropertyChanging(() => this.SyncFolderLocation);
					m_SyncFolderLocation = value;
					this.RaisePropertyChanged(() => this.SyncFolderLocation);
				}
			}
		}

		public string ErrorMessage
		{
			get { return m_ErrorMessage; }
			set
			{
				if (m_ErrorMessage != value)
				{
					this.RaisePropertyChanging(() => this.ErrorMessage);
					m_ErrorMessage = value;
					this.RaisePropertyChanged(() => this.ErrorMessage);
				}
			}
		}

		#endregion

		#region Load/Save

		public WizardStepSyncFolderLocationViewModel()
		{
			if (this.IsInDesignTime())
			{
				LoadDesignTimeData();
			}
		}

		public Task LoadViewModelData(IWizardContextObject wizardContextObject)
		{
			if (!m_IsViewModelLoaded)
			{
				this.ContextObject = wizardContextObject;
				this.SyncFolderLocation = ApplicationHelper.GetSyncFolderDefaultPath();

				m_IsViewModelLoaded = true;
			}
			return Task.FromResult(true);
		}

		/// <summary>
		/// The checks run in order and stop at the first failure, so only one message shows. For
		/// example, an empty path reports the not-set message without touching the file system. On
		/// success ErrorMessage is cleared to null.
		/// </summary>
		public bool IsFormDataValid()
		{
			if (string.IsNullOrEmpty(this.SyncFolderLocation))
			{
				this.ErrorMessage = ResourceHelper.WizardStepSyncFolderLocationViewModel_InlineErrorMsg_LocationNotSet;
				return false;
			}

			if (!Directory.Exists(this.SyncFolderLocation))
			{
				this.ErrorMessage = ResourceHelper.WizardStepSyncFolderLocationViewModel_InlineErrorMsg_PathDoesNotExsist;
				return false;
			}

			if (ApplicationHelper.GetDriveType(this.SyncFolderLocation) != DriveType.Fixed)
			{
				this.ErrorMessage = ResourceHelper.WizardStepSyncFolderLocationViewModel_InlineErrorMsg_DriveTypeNotFixed;
				return false;
			}

			this.ErrorMessage = null;
			return true;
		}

		public Task NextStepImplementation()
		{
			this.ContextObject.SyncFolderLocation = this.SyncFolderLocation;

			return Task.FromResult(true);
		}

		/// <summary>
		/// Calls IsFormDataValid, so asking whether to show the step also updates ErrorMessage.
		/// </summary>
		public Task<bool> ShouldBeShownAsync()
		{
			return Task.FromResult(!IsFormDataValid());
		}

		#endregion

		#region DesignTestData

		private void LoadDesignTimeData()
		{
			this.SyncFolderLocation = @"C:\Users\John Doe";
			this.ErrorMessage = "Directory could not be found!";
		}

		#endregion
	}
}
