using System.Threading.Tasks;
using Mellera.Sync.Messaging;
using Retlang.Fibers;

namespace Mellera.Sync.UI.ViewModels.MainViewModelStates
{
    /// <summary>
    /// The account has no room left for the upload.
    /// </summary>
    public class InsufficientStorage : MainViewModelState
    {
        public InsufficientStorage(MainWindowViewModel viewModel, IMessageBus messageBus, IFiber fiber)
            : base(viewModel, messageBus, fiber)
        {
        }

        public override Task OnResume()
        {
            return RestartSync();
        }
    }
}
