using System;

namespace Mellera.Sync.Messaging.Messages
{
    /// <summary>
    /// One file transferred, moved, renamed or deleted by a sync.
    /// </summary>
    public class SyncTransferEventMessage
    {
        public SyncTransferEventMessage(string fullPath, DateTime time, TransferEventType type)
        {
            FullPath = fullPath;
            Time = time;
            Type = type;
        }

        public string FullPath { get; }
        public DateTime Time { get; }
        public TransferEventType Type { get; }
    }
}
