using System.Threading.Tasks;
using Mellera.Sync.Messaging;
using Retlang.Fibers;

namespace Mellera.Sync.UI.ViewModels.MainViewModelStates
{
    /// <summary>
    /// The sync stopped on an error; resume (after a new sign-in, say) starts it again.
    /// </summary>
    public class Error : MainViewModelState
    {
        public Error(MainWindowViewModel viewModel, IMessageBus messageBus, IFiber fiber)
            : base(viewModel, messageBus, fiber)
        {
        }

        public override Task OnResume()
        {
            return RestartSync();
        }
    }
}
