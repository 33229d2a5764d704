// Stand-in for the provider side of Microsoft.Synchronization (Microsoft Sync Framework 2.1):
// SyncProvider with its Configuration and DestinationCallbacks, progress and conflict event arguments,
// SyncId and the id formats. A provider here keeps its items in a MetadataStore; the internal members
// are the contract between SyncOrchestrator and the two providers of this stand-in.
using System;
using Microsoft.Synchronization.MetadataStorage;

namespace Microsoft.Synchronization
{
    public abstract class SyncProvider
    {
        private readonly KnowledgeSyncProviderConfiguration m_Configuration = new KnowledgeSyncProviderConfiguration();
        private readonly SyncCallbacks m_DestinationCallbacks = new SyncCallbacks();

        internal SyncProviderPosition Position = SyncProviderPosition.Unknown;
        internal MetadataStore Metadata;

        public KnowledgeSyncProviderConfiguration Configuration
        {
            get { return m_Configuration; }
        }

        public SyncCallbacks DestinationCallbacks
        {
            get { return m_DestinationCallbacks; }
        }

        /// <summary>Opens the metadata and marks every item changed since the last session as pending.</summary>
        internal abstract void BeginSync();

        /// <summary>Saves the metadata; completed is false when the session ends by an exception.</summary>
        internal abstract void EndSync(bool completed);

        /// <summary>Change data of a pending item; false when it cannot be had in this session.</summary>
        internal abstract bool TryLoadChange(StoredItem item, out object changeData);

        /// <summary>Change data of the destination's own item, for a conflict.</summary>
        internal abstract object GetChangeData(StoredItem item);

        /// <summary>
        /// Applies a change of the other replica to current (null when the item is unknown here) and
        /// records it under id; false when it failed and must come again.
        /// </summary>
        internal abstract bool Apply(StoredItem current, Guid id, bool deleted, object changeData);

        /// <summary>How the change data travels to the other provider.</summary>
        internal virtual object WrapChangeData(object changeData)
        {
            return changeData;
        }

        /// <summary>An item of this replica that a create of the other replica would take the place of.</summary>
        internal virtual StoredItem FindCollision(object changeData)
        {
            return null;
        }

        /// <summary>Brings the item's metadata in step with the store before a change is applied to it.</summary>
        internal virtual void Refresh(StoredItem item)
        {
        }

        internal virtual bool SameContent(StoredItem item, object changeData)
        {
            return false;
        }

        internal void ReportProgress(SessionProgressStage stage, int completedWork, int totalWork)
        {
            m_DestinationCallbacks.OnProgressChanged(this, new SyncStagedProgressEventArgs(Position, stage, (uint)completedWork, (uint)totalWork));
        }
    }

    public class KnowledgeSyncProviderConfiguration
    {
        public ConflictResolutionPolicy ConflictResolutionPolicy { get; set; } = ConflictResolutionPolicy.ApplicationDefined;
    }

    public enum ConflictResolutionPolicy
    {
        ApplicationDefined,
        DestinationWins,
        SourceWins
    }

    public class SyncCallbacks
    {
        public event EventHandler<SyncStagedProgressEventArgs> ProgressChanged;
        public event EventHandler<ItemConflictingEventArgs> ItemConflicting;

        internal void OnProgressChanged(object sender, SyncStagedProgressEventArgs e)
        {
            ProgressChanged?.Invoke(sender, e);
        }

        internal void OnItemConflicting(object sender, ItemConflictingEventArgs e)
        {
            ItemConflicting?.Invoke(sender, e);
        }
    }

    public enum SessionProgressStage
    {
        ChangeDetection,
        ChangeEnumeration,
        ChangeApplication
    }

    public enum SyncProviderPosition
    {
        Local,
        Remote,
        Unknown
    }

    public class SyncStagedProgressEventArgs : EventArgs
    {
        public SyncStagedProgressEventArgs(SyncProviderPosition reportingProvider, SessionProgressStage stage, uint completedWork, uint totalWork)
        {
            ReportingProvider = reportingProvider;
            Stage = stage;
            CompletedWork = completedWork;
            TotalWork = totalWork;
        }

        public SyncProviderPosition ReportingProvider { get; }
        public SessionProgressStage Stage { get; }
        public uint CompletedWork { get; }
        public uint TotalWork { get; }
    }

    public enum ChangeKind
    {
        Deleted,
        Update,
        UnknownItem
    }

    public class ItemChange
    {
        internal ItemChange(ChangeKind changeKind)
        {
            ChangeKind = changeKind;
        }

        public ChangeKind ChangeKind { get; }
    }

    public enum ConflictResolutionAction
    {
        SkipChange,
        DestinationWins,
        SourceWins,
        Merge,
        SaveConflict
    }

    /// <summary>
    /// SourceWins applies the source's change; DestinationWins keeps the destination's item and sends
    /// it back; any other action leaves the change to come again in the next session.
    /// </summary>
    public class ItemConflictingEventArgs : EventArgs
    {
        internal ItemConflictingEventArgs(ItemChange sourceChange, ItemChange destinationChange, object sourceChangeData, object destinationChangeData, ConflictResolutionAction action)
        {
            SourceChange = sourceChange;
            DestinationChange = destinationChange;
            SourceChangeData = sourceChangeData;
            DestinationChangeData = destinationChangeData;
            Action = action;
        }

        public ItemChange SourceChange { get; }
        public ItemChange DestinationChange { get; }
        public object SourceChangeData { get; }
        public object DestinationChangeData { get; }
        internal ConflictResolutionAction Action { get; private set; }

        public void SetResolutionAction(ConflictResolutionAction action)
        {
            Action = action;
        }
    }

    public class SyncId
    {
        private readonly Guid m_Id;

        public SyncId(Guid id)
        {
            m_Id = id;
        }

        public Guid GetGuidId()
        {
            return m_Id;
        }
    }

    public class SyncIdFormatGroup
    {
        public SyncIdFormat ItemIdFormat { get; } = new SyncIdFormat();
        public SyncIdFormat ReplicaIdFormat { get; } = new SyncIdFormat();
    }

    public class SyncIdFormat
    {
        public bool IsVariableLength { get; set; }
        public ushort Length { get; set; }
    }
}
