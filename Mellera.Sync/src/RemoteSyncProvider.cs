/*
 * Connects the Sync Framework's full-enumeration simple provider to the server through an
 * IRemoteStore taken anew in BeginSession, which EnumerateItems, LoadChangeData and the apply
 * methods then share. GetMetadataStore opens or creates the SQL metadata file, EnumerateItems
 * reports the filtered server listing as rows built by ToFields, and LoadChangeData hands a server
 * item's data to the other side. InsertItem, UpdateItem and DeleteItem each pass through Skipped
 * first, then call the store, and route exceptions through Failed, which decides whether the error
 * is recoverable for that item. Folders that failed are kept so that later changes below them are
 * skipped too.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;
using Microsoft.Synchronization;
using Microsoft.Synchronization.Files;
using Microsoft.Synchronization.MetadataStorage;
using Microsoft.Synchronization.SimpleProviders;
using Mellera.Api4.Wrapper.Exceptions;
using Mellera.Sync.Common.Entities;
using Mellera.Sync.Common.Ioc;
using Mellera.Sync.Enumerators;
using Mellera.Sync.Events;
using Mellera.Sync.Models;

namespace Mellera.Sync
{
    /// <summary>
    /// The server side of a sync session. The server keeps no change log, so every session lists
    /// the whole remote tree through a new IRemoteStore; the Sync Framework compares the listing with
    /// the metadata in "{RemoteReplicaId}.md". Local changes are uploaded, moved and deleted on the
    /// server; an item that fails is reported as a Skipped* change and comes again next session.
    /// </summary>
    internal class RemoteSyncProvider : FullEnumerationSimpleSyncProvider, IDisposable
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Raising this value makes metadata stored by an older version start afresh.
        /// </summary>
        private const short PROVIDER_VERSION = 1;
        /// <summary>
        /// Length limit given to the PATH and NAME custom fields when the metadata schema is
        /// defined.
        /// </summary>
        private const uint MAX_STRING_LENGTH = 1024;

        private readonly ISyncSetting m_SyncSetting;
        private readonly RemoteSyncScopeFilter m_Filter;
        /// <summary>
        /// Relative paths of folders whose change failed. Skipped tests every later change against
        /// them with a case-insensitive prefix match, and nothing in this class removes entries, so
        /// they last as long as the provider instance.
        /// </summary>
        private readonly List<string> m_FailedFolders = new List<string>();
        /// <summary>
        /// Set by BeginSession. EnumerateItems, LoadChangeData and the apply methods call it
        /// without a null check, so BeginSession must run before them.
        /// </summary>
        private IRemoteStore m_RemoteStore;
        /// <summary>
        /// Created by GetMetadataStore and disposed both in EndSession and in Dispose.
        /// </summary>
        private MetadataStore m_MetadataStore;
        private ItemMetadataSchema m_MetadataSchema;

        /// <summary>
        /// ApplyingChange lets a subscriber cancel a change through SkipChange before it reaches
        /// the server. AppliedChange reports outcomes of every kind, successes and the Skipped* and
        /// conflict types alike.
        /// </summary>
        public event EventHandler<ApplyingItemEventArgs> ApplyingChange;
        public event EventHandler<AppliedItemEventArgs> AppliedChange;
        /// <summary>
        /// Raised with the whole dictionary returned by EnumerateAll, before excluded items are
        /// filtered out.
        /// </summary>
        public event EventHandler<IDictionary<string, ResourceItem>> Enumerate;

        public RemoteSyncProvider(ISyncSetting syncSetting, RemoteSyncScopeFilter filter)
        {
            m_SyncSetting = syncSetting;
            m_Filter = filter;
        }

        /// <summary>
        /// The session's list of failed items; the provider adds the downloads it cannot hand out.
        /// </summary>
        public List<ISyncEventItem> SyncEventItems { get; set; }

        /// <summary>
        /// The remote folders whose content this session changed.
        /// </summary>
        public IEnumerable<Guid> ChangedDirectories
        {
            // Null until BeginSession has resolved a remote store.
            get { return m_RemoteStore?.ChangedDirectories; }
        }

        public override SyncIdFormatGroup IdFormats
        {
            get
            {
                // Item ids and replica ids are both fixed at 16 bytes, the size of the Guid values
                // kept in the ID field.
                var formats = new SyncIdFormatGroup();
                formats.ItemIdFormat.IsVariableLength = false;
                formats.ItemIdFormat.Length = 16;
                formats.ReplicaIdFormat.IsVariableLength = false;
                formats.ReplicaIdFormat.Length = 16;
                return formats;
            }
        }

        /// <summary>
        /// Items are matched by ResourceItem.Id, so a rename on the server is an update of PATH and NAME.
        /// </summary>
        public override ItemMetadataSchema MetadataSchema
        {
            get
            {
                if (m_MetadataSchema == null)
                {
                    var fields = new[]
                    {
                        new CustomFieldDefinition(ItemFields.CUSTOM_FIELD_ID, typeof(Guid)),
                        new CustomFieldDefinition(ItemFields.CUSTOM_FIELD_RID, typeof(Guid)),
                        new CustomFieldDefinition(ItemFields.CUSTOM_FIELD_PATH, typeof(string), MAX_STRING_LENGTH),
                        new CustomFieldDefinition(ItemFields.CUSTOM_FIELD_NAME, typeof(string), MAX_STRING_LENGTH),
                        new CustomFieldDefinition(ItemFields.CUSTOM_FIELD_TIMESTAMP, typeof(ulong)),
                        new CustomFieldDefinition(ItemFields.CUSTOM_FIELD_FILESIZE, typeof(ulong))
                    };
                    // RID, PATH, NAME, TIMESTAMP and FILESIZE stay out of the identity rule. A new
                    // Rid or path for the same ID is therefore not a new item.
                    m_MetadataSchema = new ItemMetadataSchema(fields, new[] { new IdentityRule(new[] { ItemFields.CUSTOM_FIELD_ID }) });
                }
                return m_MetadataSchema;
            }
        }

        public override short ProviderVersion
        {
            get { return PROVIDER_VERSION; }
        }

        /// <summary>
        /// RemoteStore caches the listing, so each session takes a new one (registered transient).
        /// </summary>
        public override void BeginSession()
        {
            // Resolved here and released back to the container in Dispose.
            m_RemoteStore = Container.Resolve<IRemoteStore>();
        }

        public override void EndSession()
        {
            // Closes the metadata store that GetMetadataStore opened; the remote store is kept
            // until Dispose.
            m_MetadataStore?.Dispose();
        }

        public override MetadataStore GetMetadataStore(out SyncId replicaId, out CultureInfo culture)
        {
            // The metadata store uses the current culture of the calling thread.
            replicaId = new SyncId(m_SyncSetting.RemoteReplicaId);
            culture = CultureInfo.CurrentCulture;
            var path = Path.Combine(m_SyncSetting.MetaDataDirectory, string.Format("{0}.md", m_SyncSetting.RemoteReplicaId));
            // An existing file is reopened, so the knowledge stored in earlier sessions carries
            // over; otherwise a new empty store is created at that path.
            m_MetadataStore = File.Exists(path) ? (MetadataStore)SqlMetadataStore.OpenStore(path) : SqlMetadataStore.CreateStore(path);
            return m_MetadataStore;
        }

        public override void EnumerateItems(FullEnumerationContext context)
        {
            // The listing is awaited synchronously because EnumerateItems must report the items
            // before it returns.
            var resourceItems = m_RemoteStore.EnumerateAll(m_SyncSetting).GetAwaiter().GetResult();
            Enumerate?.Invoke(this, resourceItems);
            // Items matching the scope filter are dropped before reporting, and each remaining
            // item becomes a metadata row through ToFields.
            context.ReportItems(resourceItems.Values.Where(i => !m_Filter.IsExcluded(i)).Select(ToFields).ToList());
        }

        public override object LoadChangeData(ItemFieldDictionary keyAndExpectedVersion, IEnumerable<SyncId> changeUnitsToLoad, RecoverableErrorReportingContext recoverableErrorReportingContext)
        {
            // The expected-version row gives the ids, relative path, time and size as they were
            // last recorded.
            var customMetadata = new CustomMetadata(keyAndExpectedVersion);
            var fullPath = Path.Combine(m_SyncSetting.LocalPath, customMetadata.RelativePath);
            // A download whose local full path would reach MAX_PATH is refused before any server
            // call: it is reported as skipped and recorded as recoverable, so it comes again next
            // session.
            if (fullPath.Length >= Constants.MAX_PATH)
            {
                OnAppliedChange(new AppliedItemEventArgs(ItemChangeType.SkippedDueToLocalPathLengthExceeded, customMetadata.RelativePath, null));
                recoverableErrorReportingContext.RecordRecoverableErrorForChange(new RecoverableErrorData(new PathTooLongException(fullPath)));
                return null;
            }
            try
            {
                // Throws when the item changed on the server after it was listed.
                return m_RemoteStore.GetDataRetriever(customMetadata);
            }
            catch (Exception e)
            {
                // A load failure is logged, added to the session's failed items as DownloadFailed
                // and recorded as recoverable. Returning null gives the framework no data for this
                // change.
                logger.Warn(string.Format("Could not load \"{0}\" from the server", customMetadata.RelativePath), e);
                SyncEventItems?.Add(new SyncEngine.SyncEventItem(fullPath, SyncEventType.DownloadFailed, m_SyncSetting.RootFolderId));
                recoverableErrorReportingContext.RecordRecoverableErrorForChange(new RecoverableErrorData(e));
                return null;
            }
        }

        public override void InsertItem(object itemData, IEnumerable<SyncId> changeUnitsToCreate, RecoverableErrorReportingContext recoverableErrorReportingContext,
            out ItemFieldDictionary keyAndUpdatedVersion, out bool commitKnowledgeAfterThisItem)
        {
            keyAndUpdatedVersion = null;
            commitKnowledgeAfterThisItem = false;
            // itemData is the object produced by the other side's load step, and it must implement
            // IFileDataRetriever or this cast throws.
            var retriever = (IFileDataRetriever)itemData;
            var fileData = retriever.FileData;
            // A create has no current path, so Skipped tests the new path, and an old size of 0 is
            // passed.
            if (Skipped(new ApplyingItemEventArgs(ItemChangeType.Create, null, fileData.RelativePath, 0, fileData.Size), fileData, recoverableErrorReportingContext))
            {
                return;
            }

            try
            {
                // An item already at this path with the same size and time is this item (as when
                // the metadata was deleted); another one is a conflict that the download resolves.
                var resourceItem = m_RemoteStore.GetByPath(fileData.RelativePath);
                if (resourceItem != null && !IsSameItem(resourceItem, fileData))
                {
                    // Caught by the filter below, where Failed maps FileConflict to
                    // RemoteFileConflict.
                    throw new ApiException(StatusCode.FileConflict);
                }
                if (resourceItem == null)
                {
                    // Content is uploaded only when nothing occupies the path. A matching item is
                    // reused as it stands, so its row is rebuilt without a transfer.
                    resourceItem = m_RemoteStore.InsertItem(fileData, retriever.FileStream, m_SyncSetting.RootFolderId).GetAwaiter().GetResult();
                }
                // The row describes the server item as it now stands, and it is what the framework
                // keeps as this item's version.
                keyAndUpdatedVersion = ToFields(resourceItem);
            }
            catch (Exception e) when (Failed(e, fileData, recoverableErrorReportingContext))
            {
                // Failed returned true, so the error is already recorded and no AppliedChange is
                // raised. An exception that Failed does not handle is not caught by the filter and
                // leaves the method.
                return;
            }
            OnAppliedChange(new AppliedItemEventArgs(ItemChangeType.Create, null, fileData.RelativePath));
        }

        /// <summary>
        /// A changed path is a move on the server, other changes upload the content again.
        /// </summary>
        public override void UpdateItem(object itemData, IEnumerable<SyncId> changeUnitsToUpdate, ItemFieldDictionary keyAndExpectedVersion,
            RecoverableErrorReportingContext recoverableErrorReportingContext, out ItemFieldDictionary keyAndUpdatedVersion, out bool commitKnowledgeAfterThisItem)
        {
            keyAndUpdatedVersion = null;
            commitKnowledgeAfterThisItem = false;
            var retriever = (IFileDataRetriever)itemData;
            var fileData = retriever.FileData;
            var customMetadata = new CustomMetadata(keyAndExpectedVersion);
            // Metadata paths use '\\' while FileData may use '/', so both are compared with '\\'.
            // For example, "a\\b.txt" against "a/b.txt" is an Update, while "a\\b.txt" against
            // "a/c.txt" is a Rename.
            var type = customMetadata.RelativePath != fileData.RelativePath.Replace('/', '\\') ? ItemChangeType.Rename : ItemChangeType.Update;
            if (Skipped(new ApplyingItemEventArgs(type, customMetadata.RelativePath, fileData.RelativePath, customMetadata.Size, fileData.Size), fileData, recoverableErrorReportingContext))
            {
                return;
            }

            try
            {
                ResourceItem resourceItem;
                if (type == ItemChangeType.Rename)
                {
                    resourceItem = m_RemoteStore.MoveItem(fileData, customMetadata, m_SyncSetting.RootFolderId).GetAwaiter().GetResult();
                    // A renamed file whose size or write time also changed is moved first and then
                    // uploaded at its new path. The time test is exact to the tick, unlike the
                    // one-second window in IsSameItem.
                    if (!fileData.IsDirectory && (customMetadata.Size != fileData.Size || customMetadata.LastWrite != fileData.LastWriteTime))
                    {
                        resourceItem = m_RemoteStore.UpdateItem(fileData, customMetadata, retriever.FileStream, m_SyncSetting.RootFolderId).GetAwaiter().GetResult();
                    }
                }
                else
                {
                    // Without a path change, the item and its stream go to UpdateItem whatever
                    // else changed.
                    resourceItem = m_RemoteStore.UpdateItem(fileData, customMetadata, retriever.FileStream, m_SyncSetting.RootFolderId).GetAwaiter().GetResult();
                }
                keyAndUpdatedVersion = ToFields(resourceItem);
            }
            catch (Exception e) when (Failed(e, fileData, recoverableErrorReportingContext))
            {
                return;
            }
            OnAppliedChange(new AppliedItemEventArgs(type, customMetadata.RelativePath, fileData.RelativePath));
        }

        public override void DeleteItem(ItemFieldDictionary keyAndExpectedVersion, RecoverableErrorReportingContext recoverableErrorReportingContext, out bool commitKnowledgeAfterThisItem)
        {
            commitKnowledgeAfterThisItem = false;
            var customMetadata = new CustomMetadata(keyAndExpectedVersion);
            // A delete has no new data, so Skipped tests the path from the metadata, and a new
            // size of 0 is passed.
            var applying = new ApplyingItemEventArgs(ItemChangeType.Delete, customMetadata.RelativePath, null, customMetadata.Size, 0);
            // fileData is null here, so Skipped treats the item as a file and does not add it to
            // m_FailedFolders.
            if (Skipped(applying, null, recoverableErrorReportingContext))
            {
                return;
            }

            try
            {
                // A failed delete is passed to Failed as not a directory, so items below a folder
                // whose delete failed are not skipped afterwards.
                m_RemoteStore.DeleteItem(customMetadata, m_SyncSetting.RootFolderId).GetAwaiter().GetResult();
            }
            catch (Exception e) when (Failed(e, customMetadata.RelativePath, false, recoverableErrorReportingContext))
            {
                return;
            }
            OnAppliedChange(new AppliedItemEventArgs(ItemChangeType.Delete, customMetadata.RelativePath, null));
        }

        /// <summary>
        /// Raises ApplyingChange unless the item lies in a folder that failed before; true when the
        /// change is not to be applied in this session.
        /// </summary>
        private bool Skipped(ApplyingItemEventArgs e, FileData fileData, RecoverableErrorReportingContext context)
        {
            // The new path is used when there is one, so creates and renames are tested at their
            // destination and deletes at their current path.
            var path = e.NewPath ?? e.CurrentPath;
            // Only items strictly below a failed folder match. The '\\' suffix keeps "docs" from
            // matching "docs2\\a.txt", and the folder's own path does not match either.
            if (m_FailedFolders.Any(f => path.StartsWith(f + "\\", StringComparison.OrdinalIgnoreCase)))
            {
                OnAppliedChange(new AppliedItemEventArgs(ItemChangeType.SkippedDueToPreviousError, path, null));
                // Called with no exception, so it only records the error and, for a folder, adds
                // it to m_FailedFolders, which extends the skip to that folder's own descendants.
                Failed(null, path, fileData != null && fileData.IsDirectory, context);
                return true;
            }

            ApplyingChange?.Invoke(this, e);
            if (e.SkipChange)
            {
                // A change cancelled by a subscriber is recorded as recoverable with an
                // OperationCanceledException that names the path.
                context.RecordRecoverableErrorForChange(new RecoverableErrorData(new OperationCanceledException("Skipped: " + path)));
            }
            return e.SkipChange;
        }

        private bool Failed(Exception e, FileData fileData, RecoverableErrorReportingContext context)
        {
            return Failed(e, fileData.RelativePath, fileData.IsDirectory, context);
        }

        /// <summary>
        /// Reports a failure of one item and lets the change come again next session. Other
        /// errors (connection, authorization, storage) are not handled here and end the session.
        /// </summary>
        private bool Failed(Exception e, string path, bool isDirectory, RecoverableErrorReportingContext context)
        {
            if (e != null)
            {
                ItemChangeType type;
                // Exceptions that are not ApiException give a null status that none of the
                // comparisons match, so they fall through to the IOException test.
                var statusCode = (e as ApiException)?.StatusCode;
                if (statusCode == StatusCode.FileAccessDenied || statusCode == StatusCode.UploadAccessDenied)
                    type = ItemChangeType.SkippedAccessDenied;
                else if (statusCode == StatusCode.FileLocked)
                    type = ItemChangeType.SkippedFileLockedOnServer;
                else if (statusCode == StatusCode.FileConflict || statusCode == StatusCode.FileNotFound)
                    type = ItemChangeType.RemoteFileConflict;
                else if (e is IOException || e is UnauthorizedAccessException)
                    type = ItemChangeType.SkippedLocalFileLoadError;
                else
                    return false;

                // Only the handled kinds get this far; each one is logged and reported with its
                // mapped change type.
                logger.Warn(string.Format("Could not apply \"{0}\" on the server", path), e);
                OnAppliedChange(new AppliedItemEventArgs(type, path, null));
            }
            // This runs for handled errors and for calls from Skipped, so a failed folder marks
            // everything below it for the rest of this provider's life.
            if (isDirectory)
            {
                m_FailedFolders.Add(path);
            }
            context.RecordRecoverableErrorForChange(new RecoverableErrorData(e));
            // Returning true makes the catch filters in the apply methods swallow the exception.
            return true;
        }

        private void OnAppliedChange(AppliedItemEventArgs e)
        {
            AppliedChange?.Invoke(this, e);
        }

        private static bool IsSameItem(ResourceItem resourceItem, FileData fileData)
        {
            var isDirectory = (resourceItem.Attributes & FileAttributes.Directory) == FileAttributes.Directory;
            // Folders match on kind alone, while files also need equal size and write times less
            // than one second apart. For example, 12:00:00.4 and 12:00:01.2 are 0.8 s apart and
            // match.
            return isDirectory == fileData.IsDirectory && (isDirectory || (resourceItem.Size == fileData.Size
                && Math.Abs((resourceItem.Modified - fileData.LastWriteTime).TotalSeconds) < 1));
        }

        /// <summary>
        /// PATH is kept with '\\' separators, as the local provider and RemoteStore.FindParent use them.
        /// </summary>
        private static ItemFieldDictionary ToFields(ResourceItem resourceItem)
        {
            var fields = new ItemFieldDictionary();
            fields.Add(new ItemField(ItemFields.CUSTOM_FIELD_ID, typeof(Guid), resourceItem.Id));
            fields.Add(new ItemField(ItemFields.CUSTOM_FIELD_RID, typeof(Guid), resourceItem.Rid));
            fields.Add(new ItemField(ItemFields.CUSTOM_FIELD_PATH, typeof(string), resourceItem.RelativePath.Replace('/', '\\')));
            fields.Add(new ItemField(ItemFields.CUSTOM_FIELD_NAME, typeof(string), resourceItem.Name));
            // Ticks are stored unchanged as ulong so that CustomMetadata can rebuild the exact
            // DateTime, and Size is cast the same way.
            fields.Add(new ItemField(ItemFields.CUSTOM_FIELD_TIMESTAMP, typeof(ulong), (ulong)resourceItem.Modified.Ticks));
            fields.Add(new ItemField(ItemFields.CUSTOM_FIELD_FILESIZE, typeof(ulong), (ulong)resourceItem.Size));
            return fields;
        }

        public void Dispose()
        {
            m_MetadataStore?.Dispose();
            if (m_RemoteStore != null)
            {
                // Hands the remote store resolved in BeginSession back to the container.
                Container.Instance.Release(m_RemoteStore);
            }
        }
    }
}
