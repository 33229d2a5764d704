using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mellera.Sync.Enumerators;
using Mellera.Sync.Messaging;
using Mellera.Sync.Messaging.Messages;
using Retlang.Fibers;

namespace Mellera.Sync.UI.ViewModels.MainViewModelStates
{
    /// <summary>
    /// Files are being transferred. Each progress batch sets a new Syncing state whose
    /// RemainingOperations adds up the open work of every sync folder.
    /// </summary>
    public class Syncing : MainViewModelState
    {
        private readonly Dictionary<Guid, int> m_RemainingByReplica;

        public int RemainingOperations
        {
            get { return m_RemainingByReplica.Values.Sum(); }
        }

        public Syncing(MainWindowViewModel viewModel, IMessageBus messageBus, IFiber fiber)
            : this(viewModel, messageBus, fiber, new Dictionary<Guid, int>())
        {
        }

        private Syncing(MainWindowViewModel viewModel, IMessageBus messageBus, IFiber fiber, Dictionary<Guid, int> remainingByReplica)
            : base(viewModel, messageBus, fiber)
        {
            m_RemainingByReplica = remainingByReplica;
        }

        public override Task OnSyncServerStatusChanged(SyncStateChangedMessage message)
        {
            // Switching between upload and download stays in this state and keeps the counts.
            if (message.NewState == SyncState.Ready)
            {
                return base.OnSyncServerStatusChanged(message);
            }
            return Task.FromResult(0);
        }

        public override Task OnProgressChanged(IList<ProgressChangedMessage> messages)
        {
            var remainingByReplica = new Dictionary<Guid, int>(m_RemainingByReplica);
            foreach (var message in messages)
            {
                remainingByReplica[message.ReplicaId] = message.TotalWork - message.CompletedWork;
            }
            SetState(new Syncing(ViewModel, MessageBus, Fiber, remainingByReplica));
            return Task.FromResult(0);
        }
    }
}
