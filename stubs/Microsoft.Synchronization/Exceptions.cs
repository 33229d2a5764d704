// Stand-in for the exception types of Microsoft Sync Framework 2.1 (Microsoft.Synchronization,
// .SimpleProviders, .MetadataStorage) that the sync engine catches. Written from the engine's catch
// clauses; the stand-in throws them where its own work fails in the same way, except
// ItemDataModifiedConcurrentlyException: a change made during a session becomes a conflict here.
using System;

namespace Microsoft.Synchronization
{
    public class SyncException : Exception
    {
        public SyncException(string message) : base(message) { }
        public SyncException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>Thrown by SyncOrchestrator.Synchronize when Cancel was called during the session.</summary>
    public class SyncAbortedException : SyncException
    {
        public SyncAbortedException() : base("The synchronization session was canceled.") { }
    }

    /// <summary>Item data changed while the session was using it.</summary>
    public class ItemDataModifiedConcurrentlyException : SyncException
    {
        public ItemDataModifiedConcurrentlyException(string message) : base(message) { }
    }
}

namespace Microsoft.Synchronization.SimpleProviders
{
    public class SimpleProvidersException : SyncException
    {
        public SimpleProvidersException(string message) : base(message) { }
    }

    /// <summary>An enumeration reported the same item identity twice.</summary>
    public class DuplicateItemInMetadataStoreException : SimpleProvidersException
    {
        public DuplicateItemInMetadataStoreException(string message) : base(message) { }
    }
}

namespace Microsoft.Synchronization.MetadataStorage
{
    public class MetadataStoreException : SyncException
    {
        public MetadataStoreException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>A metadata file could not be read or written.</summary>
    public class MetadataStorageEngineException : MetadataStoreException
    {
        public MetadataStorageEngineException(string message, Exception innerException) : base(message, innerException) { }
    }
}
