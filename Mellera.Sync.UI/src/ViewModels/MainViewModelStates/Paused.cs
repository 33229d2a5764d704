using System.Threading.Tasks;
using Mellera.Sync.Messaging;
using Mellera.Sync.Messaging.Messages;
using Retlang.Fibers;

namespace Mellera.Sync.UI.ViewModels.MainViewModelStates
{
    /// <summary>
    /// The user paused the sync; the restart timer or the resume item starts it again. Status and
    /// network changes of the stopping sync leave it paused.
    /// </summary>
    public class Paused : MainViewModelState
    {
        public Paused(MainWindowViewModel viewModel, IMessageBus messageBus, IFiber fiber)
            : base(viewModel, messageBus, fiber)
        {
        }

        public override Task OnPause()
        {
            return Task.FromResult(0);
        }

        public override Task OnResume()
        {
            return RestartSync();
        }

        public override Task OnNetworkConnectionDown()
        {
            return Task.FromResult(0);
        }

        public override Task OnSyncServerStatusChanged(SyncStateChangedMessage message)
        {
            return Task.FromResult(0);
        }
    }
}
