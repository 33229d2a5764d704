using System.Threading.Tasks;
using Mellera.Sync.Messaging;
using Retlang.Fibers;

namespace Mellera.Sync.UI.ViewModels.MainViewModelStates
{
    /// <summary>
    /// Everything is synced and the sync waits for changes.
    /// </summary>
    public class Ready : MainViewModelState
    {
        public Ready(MainWindowViewModel viewModel, IMessageBus messageBus, IFiber fiber)
            : base(viewModel, messageBus, fiber)
        {
        }
    }
}
