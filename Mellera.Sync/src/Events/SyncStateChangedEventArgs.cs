/*
 * Converts the sync framework's orchestrator state change into the engine's own SyncState values,
 * matching members by name.
 */
using System;
using Microsoft.Synchronization;
using Mellera.Sync.Enumerators;

namespace Mellera.Sync.Events
{
    public class SyncStateChangedEventArgs : EventArgs
    {
        public SyncStateChangedEventArgs(SyncOrchestratorStateChangedEventArgs e)
        {
            OldState = ToSyncState(e.OldState);
            NewState = ToSyncState(e.NewState);
        }

        public SyncState OldState { get; }
        public SyncState NewState { get; }

        /// <summary>
        /// Same names; both two-way orders are UploadingAndDownloading.
        /// </summary>
        private static SyncState ToSyncState(SyncOrchestratorState state)
        {
            // Any other orchestrator state name missing from SyncState makes Enum.Parse throw an
            // ArgumentException.
            var name = state == SyncOrchestratorState.DownloadingAndUploading ? nameof(SyncState.UploadingAndDownloading) : state.ToString();
            return (SyncState)Enum.Parse(typeof(SyncState), name);
        }
    }
}
