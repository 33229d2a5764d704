/*
 * Contract for a setup wizard step: visibility check, form validation, loading shared context
 * data, and its forward action.
 */
using System.Threading.Tasks;

namespace Mellera.Sync.UI.ViewModels.SetupWizard
{
    public interface IWizardStepViewModel
    {
        IWizardContextObject ContextObject { get; }

        bool IsFormDataValid();

        Task<bool> ShouldBeShownAsync();

        Task NextStepImplementation();

        Task LoadViewModelData(IWizardContextObject wizardContextObject);
    }
}
