// Stand-in for SyncOrchestrator and its states, directions and statistics (Microsoft.Synchronization,
// Microsoft Sync Framework 2.1). Each provider first detects what changed since the last session; then,
// for each leg that Direction names, the source sends its pending changes and the destination applies
// them, raising conflicts where its own item changed too. State is Uploading or Downloading for the
// leg that runs. DownloadingAndUploading is not in the framework's enum: the sync engine names it.
using System;
using System.Linq;
using Microsoft.Synchronization.MetadataStorage;

namespace Microsoft.Synchronization
{
    public enum SyncDirectionOrder
    {
        Upload,
        Download,
        UploadAndDownload,
        DownloadAndUpload
    }

    public enum SyncOrchestratorState
    {
        Ready,
        Uploading,
        Downloading,
        UploadingAndDownloading,
        Canceling,
        Canceled,
        DownloadingAndUploading
    }

    public class SyncOrchestratorStateChangedEventArgs : EventArgs
    {
        public SyncOrchestratorStateChangedEventArgs(SyncOrchestratorState oldState, SyncOrchestratorState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public SyncOrchestratorState OldState { get; }
        public SyncOrchestratorState NewState { get; }
    }

    public class SyncOperationStatistics
    {
        public DateTime SyncStartTime { get; internal set; }
        public DateTime SyncEndTime { get; internal set; }
        public int UploadChangesTotal { get; internal set; }
        public int UploadChangesApplied { get; internal set; }
        public int UploadChangesFailed { get; internal set; }
        public int DownloadChangesTotal { get; internal set; }
        public int DownloadChangesApplied { get; internal set; }
        public int DownloadChangesFailed { get; internal set; }
    }

    public class SyncOrchestrator
    {
        private volatile bool m_CancelRequested;

        public SyncDirectionOrder Direction { get; set; } = SyncDirectionOrder.Upload;
        public SyncProvider LocalProvider { get; set; }
        public SyncProvider RemoteProvider { get; set; }
        public SyncOrchestratorState State { get; private set; }

        public event EventHandler<SyncOrchestratorStateChangedEventArgs> StateChanged;

        public SyncOperationStatistics Synchronize()
        {
            if (LocalProvider == null || RemoteProvider == null)
                throw new InvalidOperationException("LocalProvider and RemoteProvider must be set.");
            var statistics = new SyncOperationStatistics { SyncStartTime = DateTime.Now };
            m_CancelRequested = false;
            LocalProvider.Position = SyncProviderPosition.Local;
            RemoteProvider.Position = SyncProviderPosition.Remote;
            bool uploadFirst = Direction == SyncDirectionOrder.Upload || Direction == SyncDirectionOrder.UploadAndDownload;
            SetState(uploadFirst ? SyncOrchestratorState.Uploading : SyncOrchestratorState.Downloading);
            bool localBegun = false, remoteBegun = false, completed = false;
            try
            {
                LocalProvider.BeginSync();
                localBegun = true;
                ThrowIfCanceled();
                RemoteProvider.BeginSync();
                remoteBegun = true;
                for (int leg = 0; leg < (Direction == SyncDirectionOrder.Upload || Direction == SyncDirectionOrder.Download ? 1 : 2); leg++)
                {
                    ThrowIfCanceled();
                    SetState(uploadFirst == (leg == 0) ? SyncOrchestratorState.Uploading : SyncOrchestratorState.Downloading);
                    if (uploadFirst == (leg == 0))
                    {
                        var counts = Transfer(LocalProvider, RemoteProvider);
                        statistics.UploadChangesTotal += counts[0];
                        statistics.UploadChangesApplied += counts[1];
                        statistics.UploadChangesFailed += counts[2];
                    }
                    else
                    {
                        var counts = Transfer(RemoteProvider, LocalProvider);
                        statistics.DownloadChangesTotal += counts[0];
                        statistics.DownloadChangesApplied += counts[1];
                        statistics.DownloadChangesFailed += counts[2];
                    }
                }
                completed = true;
            }
            finally
            {
                try
                {
                    if (remoteBegun)
                        RemoteProvider.EndSync(completed);
                }
                finally
                {
                    if (localBegun)
                        LocalProvider.EndSync(completed);
                    statistics.SyncEndTime = DateTime.Now;
                    SetState(SyncOrchestratorState.Ready);
                }
            }
            return statistics;
        }

        /// <summary>Synchronize ends with SyncAbortedException before its next change.</summary>
        public void Cancel()
        {
            lock (this)
            {
                if (State == SyncOrchestratorState.Ready || State == SyncOrchestratorState.Canceling)
                    return;
                m_CancelRequested = true;
            }
            SetState(SyncOrchestratorState.Canceling);
        }

        private void SetState(SyncOrchestratorState state)
        {
            SyncOrchestratorState old;
            lock (this)
            {
                old = State;
                if (old == SyncOrchestratorState.Canceling && state != SyncOrchestratorState.Ready)
                    return;
                State = state;
            }
            if (old != state)
                StateChanged?.Invoke(this, new SyncOrchestratorStateChangedEventArgs(old, state));
        }

        private void ThrowIfCanceled()
        {
            if (m_CancelRequested)
                throw new SyncAbortedException();
        }

        /// <summary>
        /// Sends the source's pending changes, parents before children and deletions deepest first;
        /// returns the total, applied and failed counts.
        /// </summary>
        private int[] Transfer(SyncProvider source, SyncProvider destination)
        {
            // Changes are the items that the source flagged as pending, sent one by one in a
            // single list. Sync Framework instead enumerates only the versions that the
            // destination's knowledge lacks, and moves them in change batches.
            var changes = source.Metadata.Items.Values.Where(i => i.Pending)
                .OrderBy(i => i.Deleted).ThenBy(i => i.Deleted ? -i.Order : i.Order).ToList();
            var counts = new int[] { changes.Count, 0, 0 };
            destination.ReportProgress(SessionProgressStage.ChangeEnumeration, changes.Count, changes.Count);
            foreach (var change in changes)
            {
                ThrowIfCanceled();
                counts[TransferChange(source, destination, change) ? 1 : 2]++;
                destination.ReportProgress(SessionProgressStage.ChangeApplication, counts[1] + counts[2], changes.Count);
            }
            return counts;
        }

        private static bool TransferChange(SyncProvider source, SyncProvider destination, StoredItem change)
        {
            object changeData = null;
            if (!change.Deleted && !source.TryLoadChange(change, out changeData))
                return false;
            try
            {
                var data = source.WrapChangeData(changeData);
                var current = destination.Metadata.Find(change.Id) ?? (change.Deleted ? null : destination.FindCollision(data));
                if (current != null)
                    destination.Refresh(current);
                if (change.Deleted && (current == null || current.Deleted))
                {
                    if (current != null)
                        destination.Metadata.Items.Remove(current.Id);
                    source.Metadata.Clean(change);
                    return true;
                }

                var action = ConflictResolutionAction.SourceWins;
                // A conflict here is a destination item that is pending or held under another id,
                // and whose content differs. Sync Framework detects conflicts by comparing item
                // versions against knowledge.
                if (current != null && (current.Pending || current.Id != change.Id)
                    && (change.Deleted || current.Deleted || !destination.SameContent(current, data)))
                    action = ResolveConflict(destination, change, current, data);

                if (action == ConflictResolutionAction.DestinationWins)
                {
                    destination.Metadata.ReKey(current, change.Id);
                    current.Pending = true;
                    source.Metadata.Clean(change);
                    return true;
                }
                if (action == ConflictResolutionAction.SourceWins && destination.Apply(current, change.Id, change.Deleted, data))
                {
                    source.Metadata.Clean(change);
                    return true;
                }
                // Merge and SaveConflict end here as SkipChange does: the change counts as failed
                // and the source's metadata is not cleaned. In Sync Framework, Merge combines the
                // two items at the destination, and SaveConflict logs the conflict without
                // applying the change.
                return false;
            }
            finally
            {
                (changeData as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Unless the destination's policy or its ItemConflicting handler decides, an update beats a
        /// deletion and an update against an update is left for the next session.
        /// </summary>
        private static ConflictResolutionAction ResolveConflict(SyncProvider destination, StoredItem change, StoredItem current, object data)
        {
            var policy = destination.Configuration.ConflictResolutionPolicy;
            if (policy == ConflictResolutionPolicy.SourceWins)
                return ConflictResolutionAction.SourceWins;
            if (policy == ConflictResolutionPolicy.DestinationWins)
                return ConflictResolutionAction.DestinationWins;
            var destinationData = destination.GetChangeData(current);
            try
            {
                var e = new ItemConflictingEventArgs(new ItemChange(change.Deleted ? ChangeKind.Deleted : ChangeKind.Update),
                    new ItemChange(current.Deleted ? ChangeKind.Deleted : ChangeKind.Update), data, destinationData,
                    change.Deleted ? ConflictResolutionAction.DestinationWins
                    : current.Deleted ? ConflictResolutionAction.SourceWins : ConflictResolutionAction.SkipChange);
                destination.DestinationCallbacks.OnItemConflicting(destination, e);
                return e.Action;
            }
            finally
            {
                (destinationData as IDisposable)?.Dispose();
            }
        }
    }
}
