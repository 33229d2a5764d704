using System.Threading.Tasks;
using Mellera.Sync.Messaging;
using Retlang.Fibers;

namespace Mellera.Sync.UI.ViewModels.MainViewModelStates
{
    /// <summary>
    /// The trial subscription has expired, so the sync manager does not start.
    /// </summary>
    public class TrialEnded : MainViewModelState
    {
        public TrialEnded(MainWindowViewModel viewModel, IMessageBus messageBus, IFiber fiber)
            : base(viewModel, messageBus, fiber)
        {
        }

        public override Task OnResume()
        {
            return RestartSync();
        }
    }
}
