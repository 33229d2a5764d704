using System.Threading.Tasks;
using Mellera.Sync.Messaging;
using Retlang.Fibers;

namespace Mellera.Sync.UI.ViewModels.MainViewModelStates
{
    /// <summary>
    /// The network is down; the sync manager restarts itself when it comes back.
    /// </summary>
    public class Offline : MainViewModelState
    {
        public Offline(MainWindowViewModel viewModel, IMessageBus messageBus, IFiber fiber)
            : base(viewModel, messageBus, fiber)
        {
        }

        public override Task OnNetworkConnectionUp()
        {
            SetState(new Starting(ViewModel, MessageBus, Fiber));
            return Task.FromResult(0);
        }
    }
}
