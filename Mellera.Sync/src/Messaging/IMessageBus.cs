/*
 * Application-wide message bus: each property is a Retlang channel for one kind of message, used
 * both to publish it and to subscribe to it. The channels cover notifications, the sync lifecycle,
 * state and progress, transfers, account and network events, and shell overlay updates.
 */
using Retlang.Channels;
using Mellera.Sync.Messaging.Messages;

namespace Mellera.Sync.Messaging
{
    public interface IMessageBus
    {
        IChannel<NotificationMessage> OnNotification { get; }
        IChannel<NewVersionDownloadedMessage> OnNewVersionDownloaded { get; }
        IChannel<ShareMessage> OnShare { get; }
        IChannel<EmptyMessage> OnSyncStarted { get; }
        IChannel<SyncEndedMessage> OnSyncEnded { get; }
        IChannel<SyncStateChangedMessage> OnStatusChanged { get; }
        IChannel<ProgressChangedMessage> OnProgressChanged { get; }
        IChannel<SyncTransferEventMessage> OnSyncTransferEvent { get; }
        IChannel<EmptyMessage> OnUnlink { get; }
        IChannel<EmptyMessage> OnShutdown { get; }
        IChannel<EmptyMessage> OnSpaceChanged { get; }

        /// <summary>
        /// Connectivity changes carry no payload, only the event itself.
        /// </summary>
        IChannel<EmptyMessage> OnNetworkConnectionDown { get; }
        IChannel<EmptyMessage> OnNetworkConnectionUp { get; }

        IChannel<SetOverlayMessage> OnSetOverlay { get; }
        IChannel<RemoveOverlayMessage> OnRemoveOverlay { get; }
        IChannel<DeleteOverlaysMessage> OnDeleteOverlays { get; }
        IChannel<RefreshOverlaysMessage> OnRefreshOverlays { get; }
    }
}
