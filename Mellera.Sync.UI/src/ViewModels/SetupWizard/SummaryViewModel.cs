using Mellera.Sync.Common.BaseClasses;
using Mellera.Sync.UI.Utils;
using System;
using System.Threading.Tasks;

namespace Mellera.Sync.UI.ViewModels.SetupWizard
{
    /// <summary>
    /// Last step: shows what the earlier steps collected before Finish saves it.
    /// </summary>
    public class SummaryViewModel : ViewModelBase, IWizardStepViewModel
    {
        private IWizardContextObject m_ContextObject;

        public IWizardContextObject ContextObject
        {
            get { return m_ContextObject; }
            private set
            {
                m_ContextObject = value;
                RaisePropertyChanged(() => ContextObject);
            }
        }

        public SummaryViewModel()
        {
        }

        public Task<bool> ShouldBeShownAsync()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Set anew on every visit, so the view shows the latest choices.
        /// </summary>
        public Task LoadViewModelData(IWizardContextObject wizardContextObject)
        {
            ContextObject = wizardContextObject;
            return Task.FromResult(0);
        }

        public bool IsFormDataValid()
        {
            return true;
        }

        /// <summary>
        /// The summary collects nothing of its own.
        /// </summary>
        public Task NextStepImplementation()
        {
            return Task.FromResult(0);
        }
    }
}
