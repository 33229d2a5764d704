/*
 * Adds an IsSyncing extension to SyncOrchestrator that returns true while its state is
 * downloading, uploading or both, and returns false for a null orchestrator or any other state.
 */
using Microsoft.Synchronization;

namespace Mellera.Sync
{
    internal static class ExtensionsToSyncOrchestrator
    {
        public static bool IsSyncing(this SyncOrchestrator orchestrator)
        {
            if (orchestrator == null)
            {
                return false;
            }
            lock (orchestrator)
            {
                return orchestrator.State == SyncOrchestratorState.Downloading || orchestrator.State == SyncOrchestratorState.Uploading || orchestrator.State == SyncOrchestratorState.UploadingAndDownloading;
            }
        }
    }
}
