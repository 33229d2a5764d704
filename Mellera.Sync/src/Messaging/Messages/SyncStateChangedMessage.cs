/*
 * Pairs the previous and the new SyncState for subscribers of OnStatusChanged.
 */
using Mellera.Sync.Enumerators;

namespace Mellera.Sync.Messaging.Messages
{
    public class SyncStateChangedMessage
    {
        public SyncStateChangedMessage(SyncState oldState, SyncState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public SyncState OldState { get; }
        public SyncState NewState { get; }
    }
}
