/*
 * Holds one Retlang channel per application event, each created once with the bus and exposed
 * through a get-only property. Every publisher and subscriber that reaches this instance therefore
 * shares the same channel objects. Events that need no data use EmptyMessage, and the rest carry a
 * dedicated message class.
 */
using Retlang.Channels;
using Mellera.Sync.Messaging.Messages;

namespace Mellera.Sync.Messaging
{
    /// <summary>
    /// The one bus the application shares (registered as a singleton): a channel per event.
    /// </summary>
    public class MessageBus : IMessageBus
    {
        public IChannel<NotificationMessage> OnNotification { get; } = new Channel<NotificationMessage>();
        public IChannel<NewVersionDownloadedMessage> OnNewVersionDownloaded { get; } = new Channel<NewVersionDownloadedMessage>();
        public IChannel<ShareMessage> OnShare { get; } = new Channel<ShareMessage>();
        public IChannel<EmptyMessage> OnSyncStarted { get; } = new Channel<EmptyMessage>();
        public IChannel<SyncEndedMessage> OnSyncEnded { get; } = new Channel<SyncEndedMessage>();
        /// <summary>
        /// Carries both the old and the new SyncState, so a subscriber can react to one particular
        /// transition rather than to every change.
        /// </summary>
        public IChannel<SyncStateChangedMessage> OnStatusChanged { get; } = new Channel<SyncStateChangedMessage>();
        public IChannel<ProgressChangedMessage> OnProgressChanged { get; } = new Channel<ProgressChangedMessage>();
        public IChannel<SyncTransferEventMessage> OnSyncTransferEvent { get; } = new Channel<SyncTransferEventMessage>();
        public IChannel<EmptyMessage> OnUnlink { get; } = new Channel<EmptyMessage>();
        public IChannel<EmptyMessage> OnShutdown { get; } = new Channel<EmptyMessage>();
        public IChannel<EmptyMessage> OnSpaceChanged { get; } = new Channel<EmptyMessage>();
        public IChannel<EmptyMessage> OnNetworkConnectionDown { get; } = new Channel<EmptyMessage>();
        public IChannel<EmptyMessage> OnNetworkConnectionUp { get; } = new Channel<EmptyMessage>();
        /// <summary>
        /// The four overlay channels carry commands keyed by AppId; DeleteOverlays and
        /// RefreshOverlays act on a whole sync folder, and the other two act on one path.
        /// </summary>
        public IChannel<SetOverlayMessage> OnSetOverlay { get; } = new Channel<SetOverlayMessage>();
        public IChannel<RemoveOverlayMessage> OnRemoveOverlay { get; } = new Channel<RemoveOverlayMessage>();
        public IChannel<DeleteOverlaysMessage> OnDeleteOverlays { get; } = new Channel<DeleteOverlaysMessage>();
        public IChannel<RefreshOverlaysMessage> OnRefreshOverlays { get; } = new Channel<RefreshOverlaysMessage>();
    }
}
