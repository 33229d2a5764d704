using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Mellera.Sync.Enumerators;
using Mellera.Sync.Exceptions;
using Mellera.Sync.Messaging;
using Mellera.Sync.Messaging.Messages;
using Retlang.Fibers;

namespace Mellera.Sync.UI.ViewModels.MainViewModelStates
{
    /// <summary>
    /// State of the tray application. MainWindowViewModel forwards every pause, resume, error,
    /// network, status and progress event to its current state. A state answers by driving the
    /// SyncManager and by setting the next state, whose type the tray text and icon show.
    /// </summary>
    public abstract class MainViewModelState
    {
        private static readonly Task Done = Task.FromResult(0);

        protected MainWindowViewModel ViewModel { get; private set; }
        protected IMessageBus MessageBus { get; private set; }
        protected IFiber Fiber { get; private set; }

        protected MainViewModelState(MainWindowViewModel viewModel, IMessageBus messageBus, IFiber fiber)
        {
            ViewModel = viewModel;
            MessageBus = messageBus;
            Fiber = fiber;
        }

        /// <summary>
        /// Stops the sync; the restart timer resumes it after the pause interval.
        /// </summary>
        public virtual Task OnPause()
        {
            ViewModel.SyncManager.Stop();
            ViewModel.StartRestartTimer();
            SetState(new Paused(ViewModel, MessageBus, Fiber));
            return Done;
        }

        /// <summary>
        /// A running sync has nothing to resume; the stopped states start it again.
        /// </summary>
        public virtual Task OnResume()
        {
            return Done;
        }

        /// <summary>
        /// Storage and trial ends get their own state and a notification when first entered; a
        /// lost connection counts as offline; anything else, null included, is an error.
        /// </summary>
        public virtual void OnSyncError(Exception exception)
        {
            var statusCode = (exception as SyncEngineException)?.StatusCode;

            if (statusCode == StatusCode.InsufficientStorage)
            {
                if (!(this is InsufficientStorage))
                {
                    MessageBus.OnNotification.Publish(new InsufficientStorageNotificationMessage());
                }
                SetState(new InsufficientStorage(ViewModel, MessageBus, Fiber));
            }
            else if (statusCode == StatusCode.AccountHasExpired && ViewModel.Subscription != null && ViewModel.Subscription.IsTrial)
            {
                if (!(this is TrialEnded))
                {
                    MessageBus.OnNotification.Publish(new TrialEndedNotificationMessage());
                }
                SetState(new TrialEnded(ViewModel, MessageBus, Fiber));
            }
            else if (statusCode == StatusCode.ConnectionError)
            {
                SetState(new Offline(ViewModel, MessageBus, Fiber));
            }
            else
            {
                SetState(new Error(ViewModel, MessageBus, Fiber));
            }
        }

        public virtual Task OnNetworkConnectionDown()
        {
            SetState(new Offline(ViewModel, MessageBus, Fiber));
            return Done;
        }

        public virtual Task OnNetworkConnectionUp()
        {
            return Done;
        }

        public virtual Task OnSyncServerStatusChanged(SyncStateChangedMessage message)
        {
            switch (message.NewState)
            {
                case SyncState.Ready:
                    SetState(new Ready(ViewModel, MessageBus, Fiber));
                    break;
                case SyncState.Uploading:
                case SyncState.Downloading:
                case SyncState.UploadingAndDownloading:
                    SetState(new Syncing(ViewModel, MessageBus, Fiber));
                    break;
            }
            return Done;
        }

        public virtual Task OnProgressChanged(IList<ProgressChangedMessage> messages)
        {
            return Done;
        }

        protected void SetState(MainViewModelState state)
        {
            ViewModel.CurrentState = state;
        }

        /// <summary>
        /// Starts a stopped sync again, provided an account and a home folder are set up.
        /// </summary>
        protected Task RestartSync()
        {
            ViewModel.StopRestartTimer();
            if (!ViewModel.HasValidConfiguration())
            {
                SetState(new Error(ViewModel, MessageBus, Fiber));
                return Done;
            }
            SetState(new Starting(ViewModel, MessageBus, Fiber));
            ViewModel.SyncManager.Start();
            return Done;
        }
    }
}
