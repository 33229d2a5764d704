/*
 * Runs two-way file synchronization between a local folder and a remote store, using the Sync
 * Framework's SyncOrchestrator with a FileSyncProvider on the local side and a RemoteSyncProvider
 * on the remote side. Sync only records the setting and arms a one-shot timer. The timer's Elapsed
 * handler runs DoSync, and a request that arrives during a session arms the timer once more when
 * that session ends. During a session, provider callbacks turn skipped, failed and conflicting
 * items into SyncEventItem records in m_SyncEventList, and UpdateSyncEvents writes them to the
 * database in one transaction, replacing the root folder's earlier records. Callbacks also
 * re-raise progress, state and change events to subscribers; these are suppressed while Abort
 * waits, and Abort blocks on a ManualResetEvent until DoSync's finally block sets it.
 */
using log4net;
using Microsoft.Synchronization;
using Microsoft.Synchronization.Files;
using Microsoft.Synchronization.MetadataStorage;
using Microsoft.Synchronization.SimpleProviders;
using Mellera.Sync.Common.Dao;
using Mellera.Sync.Common.Dao.Impl;
using Mellera.Sync.Common.Entities;
using Mellera.Sync.Enumerators;
using Mellera.Sync.Events;
using Mellera.Sync.Exceptions;
using Mellera.Sync.Helpers;
using Mellera.Sync.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using System.Transactions;
using System.Runtime.InteropServices;
using System.Threading;


namespace Mellera.Sync
{
    internal class SyncEngine : IDisposable
    {
        /// <summary>
        /// The Win32 copy is called with paths from CreateUnicodePath. CharSet.Unicode binds the
        /// wide-character entry point, which accepts the \\?\ prefix and so allows paths beyond the
        /// usual length limit. It reports failure by returning false rather than by throwing.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool CopyFile(string lpExistingFileName, string lpNewFileName, bool bFailIfExists);

        private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Because no SynchronizingObject is set on the timer, these events are raised on the
        /// thread-pool thread that runs DoSync, not on the thread that called Sync.
        /// </summary>
        public event EventHandler<EventArgs> SyncStarted;
        public event EventHandler<SyncEndedEventArgs> SyncEnded;
        public event EventHandler<ApplyingItemEventArgs> ApplyingChange;
        public event EventHandler<AppliedItemEventArgs> AppliedChange;
        public event EventHandler<SyncStateChangedEventArgs> StateChange;
        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;
        /// <summary>
        /// Carries only the relative paths of the items that the remote provider enumerated.
        /// </summary>
        public event EventHandler<IEnumerable<string>> Enumerate;

        /// <summary>
        /// Holds the latest setting passed to Sync. DoSync reads it when the timer fires, and the
        /// session's callbacks also read it, for LocalPath, LicenseName and MaxUploadFileSize.
        /// </summary>
        private ISyncSetting m_SyncSetting;

        /// <summary>
        /// Is non-null only while a session runs. DoSync sets it and clears it in its finally
        /// block, and Abort reads it from another thread.
        /// </summary>
        private SyncOrchestrator m_Orchestrator;
        /// <summary>
        /// Gives milliseconds from the first request to the start of the session. Later requests do
        /// not restart the timer, so calls at 0 s, 1 s and 2 s all fold into one session that
        /// starts at about 3 s.
        /// </summary>
        private const int DELAY_INTERVAL = 3000;
        /// <summary>
        /// AutoReset is false, so each arming produces one Elapsed and one session at most.
        /// </summary>
        private readonly System.Timers.Timer m_Timer;
        /// <summary>
        /// Is signaled whenever no session runs. DoSync resets it at the start and sets it in its
        /// finally block, and Abort waits on it.
        /// </summary>
        private ManualResetEvent m_ManualResetEvent;
        /// <summary>
        /// These flags are volatile because the calling thread writes and reads them, and so does
        /// the timer's pool thread.
        /// </summary>
        private volatile bool m_IsSyncing;
        /// <summary>
        /// Records a request that came while the timer was armed or a session was running.
        /// Timer_Elapsed checks it after DoSync to decide whether to arm again.
        /// </summary>
        private volatile bool m_SyncPending;
        /// <summary>
        /// Is true only while Abort waits for the session to end. During that time Sync drops
        /// requests and the forwarded events are not raised.
        /// </summary>
        private volatile bool m_SyncAborted;
        /// <summary>
        /// Is copied from the setting at the start of each session and stamped on every
        /// SyncEventItem that the session creates.
        /// </summary>
        private Guid m_RootFolderId;
        /// <summary>
        /// Is recreated for each session and handed to the remote provider as its SyncEventItems.
        /// The callbacks here append to the same list.
        /// </summary>
        private List<ISyncEventItem> m_SyncEventList;
        /// <summary>
        /// Holds the paths, relative to LocalPath, of local entries whose names threw
        /// ArgumentException during change detection. FileErrorSkipChange skips remote changes
        /// whose path is in this list.
        /// </summary>
        private List<string> m_ErrorList = new List<string>();

        /// <summary>
        /// The timer starts disabled, so nothing runs until the first Sync call. The event starts
        /// signaled because no session is running yet.
        /// </summary>
        public SyncEngine()
        {
            m_ManualResetEvent = new ManualResetEvent(true);
            m_Timer = new System.Timers.Timer();
            m_Timer.AutoReset = false;
            m_Timer.Interval = DELAY_INTERVAL;
            m_Timer.Enabled = false;
            m_Timer.Elapsed += new ElapsedEventHandler(Timer_Elapsed);
        }

        /// <summary>
        /// Is true from the start of DoSync until its finally block ends the session.
        /// </summary>
        public bool IsSyncing
        {
            get { return m_IsSyncing; }
        }

        /// <summary>
        /// Cancels only a session that is in a transfer state. In any other state, or when idle, it
        /// returns at once without waiting.
        /// </summary>
        public void Abort()
        {
            // A local copy, as the session's finally block may clear the field meanwhile.
            var orchestrator = m_Orchestrator;
            if (m_IsSyncing && orchestrator != null)
            {
                if (orchestrator.State == SyncOrchestratorState.Downloading ||
                    orchestrator.State == SyncOrchestratorState.Uploading ||
                    orchestrator.State == SyncOrchestratorState.UploadingAndDownloading)
                {
                    // m_SyncAborted is set after Cancel and stays set during the wait, so Sync
                    // calls and forwarded events made meanwhile are dropped. Timer_Elapsed does
                    // not re-arm while it is set.
                    logger.Debug("SyncManager aborting...");
                    orchestrator.Cancel();
                    m_SyncAborted = true;
                    // Blocks the caller until DoSync's finally block calls Set. That happens after
                    // the providers are disposed and the events are stored, but before SyncEnded
                    // is raised, so a SyncEnded handler may still be running when Abort returns.
                    m_ManualResetEvent.WaitOne();
                    m_SyncAborted = false;
                    logger.Debug("SyncManager aborted");
                }
            }
        }

        /// <summary>
        /// Queues a session rather than running one. When idle with the timer off, it arms the
        /// timer. Otherwise it only marks a request as pending, which gives at most one follow-up
        /// session however many calls arrive during a session.
        /// </summary>
        public void Sync(ISyncSetting syncSetting)
        {
            logger.Debug("Sync");
            if (m_SyncAborted)
                return;

            if (!m_IsSyncing && !m_Timer.Enabled)
            {
                m_Timer.Enabled = true;
                m_SyncPending = true;
            }
            else if (!m_SyncPending)
                m_SyncPending = true;

            // The setting is stored on every accepted call, so the session uses the last one
            // passed before the timer fires.
            m_SyncSetting = syncSetting;
        }

        /// <summary>
        /// This overload is used by the timer and takes whichever setting Sync stored most
        /// recently.
        /// </summary>
        private void DoSync()
        {
            DoSync(m_SyncSetting);
        }

        /// <summary>
        /// Runs one two-way session: server changes are downloaded first, then local changes are
        /// uploaded. The finally block always disposes the providers,
        /// stores the collected events, signals Abort, and raises SyncEnded, even after errors.
        /// </summary>
        private void DoSync(ISyncSetting syncSetting)
        {
            logger.Debug("DoSync");
            FileSyncProvider localProvider = null;
            RemoteSyncProvider remoteProvider = null;
            SyncEngineException syncEngineException = null;

            // The flag is set and the event reset before the try, so the finally block always
            // undoes both, even when provider setup fails.
            m_IsSyncing = true;
            SyncOperationStatistics stat = null;
            m_ManualResetEvent.Reset();
            try
            {
                logger.Info("Sync started. Sync folder: " + syncSetting.LocalPath);
                OnSyncStarted(new EventArgs());

                m_RootFolderId = syncSetting.RootFolderId;
                m_SyncEventList = new List<ISyncEventItem>();

                // The excluded names and folders come from the setting. An attribute mask of 0
                // excludes nothing by file attribute.
                FileSyncScopeFilter localScopeFilter = new FileSyncScopeFilter(syncSetting.ExcludedFiles, syncSetting.ExcludedFolders, (FileAttributes)0, new System.Collections.Generic.List<string>());

                FileSyncOptions options = FileSyncOptions.None;

                var tempDirectory = Path.GetTempPath();
                // Change metadata is kept in MetaDataDirectory, in a file named after the replica
                // id with the .md extension, and the system temp directory is used for staging.
                localProvider = new FileSyncProvider(syncSetting.LocalReplicaId, syncSetting.LocalPath, localScopeFilter, options, syncSetting.MetaDataDirectory, string.Format("{0}.md", syncSetting.LocalReplicaId), tempDirectory, null);
                localProvider.ApplyingChange += new EventHandler<ApplyingChangeEventArgs>(localProvider_ApplyingChange);
                localProvider.SkippedChange += new EventHandler<SkippedChangeEventArgs>(localProvider_SkippedChange);
                localProvider.AppliedChange += new EventHandler<AppliedChangeEventArgs>(localProvider_AppliedChange);
                localProvider.DetectingChanges += new System.EventHandler<DetectingChangesEventArgs>(localProvider_DetectingChanges);
                // With an application-defined policy, conflicts are passed to
                // DestinationCallbacks_ItemConflicting, which chooses each resolution.
                localProvider.Configuration.ConflictResolutionPolicy = ConflictResolutionPolicy.ApplicationDefined;
                // Both providers feed the same progress handler, so subscribers see progress for
                // both directions.
                localProvider.DestinationCallbacks.ProgressChanged += DestinationCallbacks_ProgressChanged;
                localProvider.DestinationCallbacks.ItemConflicting += DestinationCallbacks_ItemConflicting;
                localProvider.SkippedFileDetect += new System.EventHandler<Microsoft.Synchronization.Files.SkippedFileDetectEventArgs>(localProvider_SkippedFileDetect);

                RemoteSyncScopeFilter remoteScopeFilter = new RemoteSyncScopeFilter(syncSetting.ExcludedFolders, syncSetting.ExcludedFiles);

                remoteProvider = new RemoteSyncProvider(syncSetting, remoteScopeFilter);
                remoteProvider.SyncEventItems = m_SyncEventList;
                remoteProvider.ApplyingChange += new EventHandler<ApplyingItemEventArgs>(remoteProvider_ApplyingChange);
                remoteProvider.AppliedChange += new EventHandler<AppliedItemEventArgs>(remoteProvider_AppliedChange);
                remoteProvider.Enumerate += new EventHandler<IDictionary<string, ResourceItem>>(remoteProvider_Enumerate);
                remoteProvider.DestinationCallbacks.ProgressChanged += DestinationCallbacks_ProgressChanged;

                m_Orchestrator = new SyncOrchestrator();
                m_Orchestrator.StateChanged += new EventHandler<SyncOrchestratorStateChangedEventArgs>(Orchestrator_StateChanged);
                // Remote changes are applied locally first, and then local changes are sent to the
                // remote side.
                m_Orchestrator.Direction = SyncDirectionOrder.DownloadAndUpload;
                m_Orchestrator.LocalProvider = localProvider;
                m_Orchestrator.RemoteProvider = remoteProvider;

                // Blocks until the session ends. If it throws, stat stays null and the finally
                // block reports that no upload changes were applied.
                stat = m_Orchestrator.Synchronize();
            }
            catch (SyncAbortedException)
            {
                logger.Info("Sync was aborted");
            }
            catch (DuplicateItemInMetadataStoreException ex)
            {
                logger.Debug(ex.Message, ex);
                syncEngineException = new SyncEngineException(StatusCode.ConstraintError, "Duplicate item in metadata store", ex);
            }
            catch (MetadataStorageEngineException ex)
            {
                logger.Debug(ex.Message, ex);
                syncEngineException = new SyncEngineException(StatusCode.MetadataCorrupted, "Corrupt metadata store", ex);
            }
            catch (ItemDataModifiedConcurrentlyException ex)
            {
                logger.Debug(ex.Message, ex);
                syncEngineException = new SyncEngineException(StatusCode.ItemDataModifiedConcurrently, "Item data was modified during synchronization", ex);
            }
            catch (SyncException ex)
            {
                // A SyncException with this specific HRESULT is logged as a save conflict and is
                // not reported as an error. Every other SyncException is converted and passed on
                // through SyncEnded.
                if (Marshal.GetHRForException(ex) == -2146233088)
                {
                    logger.Info("Action: Save conflict");
                }
                else
                {
                    syncEngineException = Mellera.Sync.Helpers.ExceptionHelper.Convert(ex);
                    logger.Debug(ex.Message, ex);
                }
            }
            catch (SyncEngineException ex)
            {
                // The exception is reported through SyncEnded in the finally block and also
                // rethrown. It then leaves DoSync, so Timer_Elapsed does not reach its re-arming
                // step.
                syncEngineException = ex;
                throw;
            }
            catch (DirectoryNotFoundException ex)
            {
                // For these missing-file, missing-directory and cancellation cases,
                // syncEngineException stays null, so SyncEnded reports no error.
                logger.Info("Directory has been renoved during synchronization process", ex);
            }
            catch (FileNotFoundException ex)
            {
                logger.Info("File has been removed during synchronization process", ex);
            }
            catch (TaskCanceledException ex)
            {
                logger.Info("Oberation was aborted.", ex);
            }
            catch (Exception ex)
            {
                // Any other failure is converted and reported only through SyncEnded; it is not
                // thrown to the timer.
                syncEngineException = ExceptionHelper.Convert(ex);
                logger.Debug("Error in DoSync", ex);
            }
            finally
            {
                // Clearing the field first means an Abort that arrives during cleanup sees no
                // orchestrator to cancel.
                m_Orchestrator = null;
                if (localProvider != null)
                    localProvider.Dispose();
                if (remoteProvider != null)
                    remoteProvider.Dispose();

                // Runs after failures too, so the stored events for the root folder become
                // whatever this session collected.
                UpdateSyncEvents();

                m_IsSyncing = false;
                // Setting the event before SyncEnded lets a waiting Abort return while SyncEnded
                // handlers are still running.
                m_ManualResetEvent.Set();
                // Only uploads count toward this value. For example, with UploadChangesApplied at
                // 0 and DownloadChangesApplied at 5, the result is false.
                var changesApplied = stat != null ? stat.UploadChangesApplied != 0 : false;
                // Is null-conditional because the remote provider is null when setup failed before
                // it was created.
                OnSyncEnded(new SyncEndedEventArgs(syncEngineException, changesApplied, remoteProvider?.ChangedDirectories));
                LogSyncOperationStatistics(stat);
                logger.Info("Sync finished!");
            }
        }

        /// <summary>
        /// Deletes the root folder's stored events and then saves the new ones inside one
        /// TransactionScope, so both steps commit together. If either step throws, the scope is not
        /// completed, the earlier events remain, the list is kept and the error is only logged.
        /// </summary>
        private void UpdateSyncEvents()
        {
            try
            {
                ISyncEventDao dao = new SyncEventDao();
                using (TransactionScope scope = new TransactionScope())
                {
                    // Remove old events
                    dao.Delete(m_SyncSetting.RootFolderId);

                    // Add new events
                    dao.Save(m_SyncEventList);
                    scope.Complete();
                }
                m_SyncEventList.Clear();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private static void LogSyncOperationStatistics(SyncOperationStatistics stat)
        {
            if (stat != null)
                logger.InfoFormat("Stat - Start: {0} End: {1} Applied downloads: {2} Failed downloads: {3} Download changes: {4} Applied Uploads: {5} Failed uploads: {6} Upload changes: {7}", stat.SyncStartTime, stat.SyncEndTime, stat.DownloadChangesApplied, stat.DownloadChangesFailed, stat.DownloadChangesTotal, stat.UploadChangesApplied, stat.UploadChangesFailed, stat.UploadChangesTotal);
        }

        /// <summary>
        /// A local file that the provider skips while detecting changes is recorded as an upload
        /// failure, with a separate type for paths that are too long. e.FilePath is relative to
        /// LocalPath.
        /// </summary>
        private void localProvider_SkippedFileDetect(object sender, Microsoft.Synchronization.Files.SkippedFileDetectEventArgs e)
        {
            logger.Info("File skipped: " + e.FilePath + " reason: " + e.SkipReason, e.Exception);

            string fullpath = Path.Combine(m_SyncSetting.LocalPath, e.FilePath);
            SyncEventType type;
            switch (e.SkipReason)
            {
                case Microsoft.Synchronization.Files.SkipReason.PathTooLong:
                    type = SyncEventType.UploadFailedPathTooLong;
                    break;
                default:
                    type = SyncEventType.UploadFailed;
                    break;
            }
            m_SyncEventList.Add(new SyncEventItem(fullpath, type, m_RootFolderId));
        }

        /// <summary>
        /// Runs before the provider scans a directory. It renames every entry whose name is not in
        /// Unicode normalization form C to its composed form, which is the default of
        /// string.Normalize, so that the scan sees composed names.
        /// </summary>
        private void localProvider_DetectingChanges(object sender, DetectingChangesEventArgs e)
        {
            try
            {
                foreach (string item in Directory.GetFileSystemEntries(e.DirectoryPath))
                {
                    try
                    {
                        if (!item.IsNormalized())
                        {
                            // GetFileSystemEntries returns full paths, and Path.Combine returns
                            // its second argument when that argument is rooted, so this and the
                            // later combines produce full paths.
                            string normalizedName = Path.Combine(e.DirectoryPath, item.Normalize());

                            if (Helper.FileOrDirectoryExists(normalizedName))
                            {
                                // Avoid name conflict                                
                                string uniqueIndicator = string.Empty;
                                string fileNameWithOutExtension = Path.GetFileNameWithoutExtension(item.Normalize());
                                string extension = Path.GetExtension(item.Normalize());

                                int i = 0;
                                // Trace: the normalized name exists, so on the first pass i is 0
                                // and the name becomes "<name> (name conflicted)<ext>". If that is
                                // also taken, the next pass gives "<name> (name
                                // conflicted_1)<ext>", then "_2", and so on.
                                while (Helper.FileOrDirectoryExists(Path.Combine(e.DirectoryPath, normalizedName)))
                                {
                                    if (i > 0)
                                        uniqueIndicator = "_" + i.ToString();
                                    normalizedName = string.Format("{0} (name conflicted{1}){2}", fileNameWithOutExtension,
                                        uniqueIndicator, extension);
                                    i++;
                                }
                            }

                            if (File.Exists(item))
                            {
                                File.Move(Path.Combine(e.DirectoryPath, item), Path.Combine(e.DirectoryPath, normalizedName));
                            }
                            else if (Directory.Exists(item))
                            {
                                Directory.Move(Path.Combine(e.DirectoryPath, item), Path.Combine(e.DirectoryPath, normalizedName));
                            }
                        }
                    }
                    catch (ArgumentException ex)
                    {
                        logger.Debug(ex);
                        // The entry is recorded as an invalid path and remembered by its path
                        // relative to LocalPath. For example, "C:\Sync\a\b.txt" under "C:\Sync"
                        // becomes "a\b.txt".
                        m_SyncEventList.Add(new SyncEventItem(item, SyncEventType.InvalidPath, m_RootFolderId));
                        string remotePath = item.Replace(m_SyncSetting.LocalPath, string.Empty).TrimStart('\\');
                        this.m_ErrorList.Add(remotePath);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures in listing the directory are only logged, so the provider's change
                // detection goes on.
                logger.Debug(ex);
            }
        }

        /// <summary>
        /// SyncStarted and SyncEnded are raised even while Abort waits. The other forwarding
        /// methods below are suppressed then.
        /// </summary>
        private void OnSyncStarted(EventArgs e)
        {
            if (SyncStarted != null)
            {
                SyncStarted.Invoke(this, e);
            }
        }

        private void OnSyncEnded(SyncEndedEventArgs e)
        {
            if (SyncEnded != null)
            {
                SyncEnded.Invoke(this, e);
            }
        }

        private void OnSyncStateChanged(SyncStateChangedEventArgs e)
        {
            if ((StateChange != null) && (!m_SyncAborted))
            {
                StateChange.Invoke(this, e);
            }
        }

        private void OnApplyingChange(ApplyingItemEventArgs e)
        {
            if ((ApplyingChange != null) && (!m_SyncAborted))
            {
                ApplyingChange.Invoke(this, e);
            }
        }

        private void OnAppliedChange(AppliedItemEventArgs e)
        {
            // Traffic is logged before the abort check, so applied changes are logged even while
            // the event itself is suppressed.
            LogTrafic(e);

            if ((AppliedChange != null) && (!m_SyncAborted))
            {
                AppliedChange.Invoke(this, e);
            }
        }

        /// <summary>
        /// Drops reports where both completed and total work are 0, which carry no progress.
        /// </summary>
        private void OnProgressChanged(SyncStagedProgressEventArgs e)
        {
            if ((ProgressChanged != null) && (!m_SyncAborted))
            {
                // Discard progresschanged if completed work and total work is 0
                if (e.CompletedWork == 0 && e.TotalWork == 0)
                    return;

                ProgressChanged.Invoke(this, new ProgressChangedEventArgs(e));
            }
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Cleared before the session runs, so only a Sync call made during DoSync sets it
            // again and causes one more arming.
            m_SyncPending = false;

            if (!m_SyncAborted && !m_IsSyncing)
            {
                DoSync();

                // A request that came during the session starts the next one, unless the
                // engine is being aborted or disposed.
                if (m_SyncPending && !m_SyncAborted && !Disposed)
                {
                    m_Timer.Enabled = true;
                }
            }
        }

        private void Orchestrator_StateChanged(object sender, SyncOrchestratorStateChangedEventArgs e)
        {
            OnSyncStateChanged(new SyncStateChangedEventArgs(e));
        }

        private void localProvider_ApplyingChange(object sender, ApplyingChangeEventArgs e)
        {
            OnApplyingChange(new ApplyingItemEventArgs(e));
        }

        /// <summary>
        /// Uses the new path when the skipped change has one, as for a rename, and otherwise the
        /// current path. The catch keeps a failure here from leaving the provider's callback.
        /// </summary>
        private void localProvider_SkippedChange(object sender, SkippedChangeEventArgs e)
        {
            try
            {
                var currentPath = !string.IsNullOrEmpty(e.NewFilePath) ? e.NewFilePath : e.CurrentFilePath;
                string fullpath = Path.Combine(m_SyncSetting.LocalPath, currentPath);
                logger.Info(string.Format("Skipping action with changetype: \"{0}\" file: \"{1}\" Reason: {2}", e.ChangeType, currentPath, e.SkipReason), e.Exception);
                SyncEventType type;
                switch (e.SkipReason)
                {
                    case SkipReason.PathTooLong:
                        type = SyncEventType.UploadFailedPathTooLong;
                        break;
                    default:
                        type = SyncEventType.UploadFailed;
                        break;
                }
                m_SyncEventList.Add(new SyncEventItem(fullpath, type, m_RootFolderId));
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private void localProvider_AppliedChange(object sender, AppliedChangeEventArgs e)
        {
            OnAppliedChange(new AppliedItemEventArgs(e));
        }

        private void remoteProvider_ApplyingChange(object sender, ApplyingItemEventArgs e)
        {
            // The size check runs first and short-circuits. An oversized change is therefore
            // recorded as UploadFailedFileSize, and the error list is not consulted for it.
            e.SkipChange = PolicySkipChange(e) || FileErrorSkipChange(e);
            OnApplyingChange(e);
        }

        /// <summary>
        /// Create, Update, Delete and Rename pass straight through. Any other change type is a skip
        /// outcome that is mapped to a SyncEventType and stored. Every case is then forwarded to
        /// subscribers.
        /// </summary>
        private void remoteProvider_AppliedChange(object sender, AppliedItemEventArgs e)
        {
            if ((e.ItemChangeType != ItemChangeType.Create) &&
                (e.ItemChangeType != ItemChangeType.Update) &&
                (e.ItemChangeType != ItemChangeType.Delete) &&
                (e.ItemChangeType != ItemChangeType.Rename))
            {
                // The enum's zero value is kept only for SkippedDueToPreviousError, which is not
                // stored.
                var type = new SyncEventType();
                string fullpath = Path.Combine(m_SyncSetting.LocalPath, e.CurrentPath);
                switch (e.ItemChangeType)
                {
                    case ItemChangeType.SkippedDuplicateInRemoteMetaDataStore:
                        type = SyncEventType.DownloadFailedDuplicate;
                        break;
                    case ItemChangeType.SkippedAccessDenied:
                        type = SyncEventType.DownloadFailedAccessDenied;
                        break;
                    case ItemChangeType.SkippedFileLockedOnServer:
                        type = SyncEventType.DownloadFailedLocked;
                        break;
                    case ItemChangeType.SkippedLocalFileLoadError:
                        type = SyncEventType.DownloadFailedWriteFileError;
                        break;
                    case ItemChangeType.SkippedDueToLocalPathLengthExceeded:
                        type = SyncEventType.DownloadFailedPathTooLong;
                        break;
                    case ItemChangeType.SkippedDueToMaximumFileSizeExceeded:
                        type = SyncEventType.DownloadFailedMaximumFileSizeExceeded;
                        break;
                    case ItemChangeType.SkippedDueToInvalidCharacters:
                        type = SyncEventType.UploadFailedInvalidCharacters;
                        break;
                    case ItemChangeType.SkippedDueToPreviousError:
                        break;
                    default:
                        // A change type that this switch does not handle is logged as an error and
                        // stored as a generic DownloadFailed.
                        logger.Error(String.Format("Unrecognized ItemChangeType: {0}", e.ItemChangeType));
                        type = SyncEventType.DownloadFailed;
                        break;
                }
                if (e.ItemChangeType != ItemChangeType.SkippedDueToPreviousError)
                {
                    m_SyncEventList.Add(new SyncEventItem(fullpath, type, m_RootFolderId));
                }
            }
            OnAppliedChange(e);
        }

        private void remoteProvider_Enumerate(object sender, IDictionary<string, ResourceItem> e)
        {
            if (Enumerate != null)
            {
                Enumerate(this, e.Values.Select(r => r.RelativePath));
            }
        }

        /// <summary>
        /// Skip item due synchronisation policy (e g download one way)
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        private bool PolicySkipChange(ApplyingItemEventArgs e)
        {
            var skip = false;
            // Skip uploading/downloading if maximum file size limit is hit
            long fileSize = 0;
            // Only Create and Update carry a new size. Delete and Rename leave 0, which does not
            // exceed a MaxUploadFileSize of 0 or more.
            switch (e.ItemChangeType)
            {
                case ItemChangeType.Create:
                    fileSize = e.NewFileSize;
                    break;
                case ItemChangeType.Update:
                    fileSize = e.NewFileSize;
                    break;
            }
            // The comparison is strict. With a limit of 100 MB, a 150 MB update is skipped and
            // recorded, and a file of exactly 100 MB passes.
            if (fileSize > m_SyncSetting.MaxUploadFileSize)
            {
                skip = true;
                var fullpath = Path.Combine(m_SyncSetting.LocalPath, (!string.IsNullOrEmpty(e.NewPath) ? e.NewPath : e.CurrentPath));
                logger.Debug(string.Format("Item skipped due to file size. Path: {0}, size: {1}", fullpath, fileSize));
                m_SyncEventList.Add(new SyncEventItem(fullpath, SyncEventType.UploadFailedFileSize, m_RootFolderId));
            }

            return skip;
        }

        /// <summary>
        /// Matches the path the change refers to against m_ErrorList with exact, case-sensitive
        /// string equality. Change types other than the four handled here throw
        /// NotSupportedException back into the remote provider.
        /// </summary>
        private bool FileErrorSkipChange(ApplyingItemEventArgs e)
        {
            string remotePath;
            switch (e.ItemChangeType)
            {
                case ItemChangeType.Create:
                    remotePath = e.NewPath;
                    break;
                case ItemChangeType.Update:
                    remotePath = e.CurrentPath;
                    break;
                case ItemChangeType.Delete:
                    remotePath = e.CurrentPath;
                    break;
                case ItemChangeType.Rename:
                    remotePath = e.NewPath;
                    break;
                default:
                    throw new NotSupportedException();
            }

            return m_ErrorList.Contains(remotePath);
        }

        private void DestinationCallbacks_ProgressChanged(object sender, SyncStagedProgressEventArgs e)
        {
            // Progress from the change-detection stage is dropped, and only progress from applying
            // changes reaches subscribers.
            if (e.Stage != SessionProgressStage.ChangeDetection)
            {
                OnProgressChanged(e);
            }
        }

        /// <summary>
        /// The local provider is the destination, so the destination data describes the local file
        /// and the source data the incoming remote one. Only update-update conflicts on files get a
        /// resolution from this handler; directories and other change combinations get none here.
        /// </summary>
        private void DestinationCallbacks_ItemConflicting(object sender, ItemConflictingEventArgs e)
        {
            try
            {
                logger.InfoFormat(string.Format("DestinationCallbacks_ItemConflicting source kind: {0}, destination kind: {1}, File: {2}",
                        e.SourceChange.ChangeKind, e.DestinationChange.ChangeKind, GetSourceDataFromUnmanagedObject(e)?.RelativePath));
            }
            catch(Exception ex)
            {
                logger.Error("Failed to log conflict info", ex);
            }

            if ((e.SourceChange.ChangeKind == ChangeKind.Update) &&
                (e.DestinationChange.ChangeKind == ChangeKind.Update))
            {
                FileData destinationFileData = ((IFileDataRetriever)e.DestinationChangeData).FileData;
                // Unlike the logging call above, this reflection call is not wrapped in a try, so
                // if it fails the exception leaves the handler.
                FileData sourceFileData = GetSourceDataFromUnmanagedObject(e);
                if (!destinationFileData.IsDirectory)
                {
                    // Same size, same write time and same path mean the content is treated as
                    // equal. SourceWins then only brings the metadata into line.
                    if ((sourceFileData.Size == destinationFileData.Size)
                        && (sourceFileData.LastWriteTime == destinationFileData.LastWriteTime)
                        && (sourceFileData.RelativePath == destinationFileData.RelativePath))
                    {
                        // File changed, but size and timestamp are the same, select source and make change in metadata storage
                        e.SetResolutionAction(ConflictResolutionAction.SourceWins);
                    }
                    else
                    {
                        // The copy sits in the same directory and is named "<name> (conflicted
                        // copy by <LicenseName> <yyyyMMdd_HHmmss>)<ext>", using local time to the
                        // second.
                        string filenameWithConflict = string.Format("{0} (conflicted copy by {1} {2}){3}", 
                            Path.GetFileNameWithoutExtension(destinationFileData.RelativePath),
                            m_SyncSetting.LicenseName, DateTime.Now.ToString("yyyyMMdd_HHmmss"),
                            Path.GetExtension(destinationFileData.RelativePath));

                        var destinationFilePath = Path.Combine(m_SyncSetting.LocalPath, destinationFileData.RelativePath);
                        var destinationDirectory = Path.GetDirectoryName(destinationFilePath);

                        if (FileHelper.IsFileLocked(destinationFilePath))
                        {
                            logger.InfoFormat("File \"{0}\" is locked, skip change", destinationFilePath);
                            // A locked local file can't be safely copied and replaced, so the
                            // conflict is saved instead.
                            e.SetResolutionAction(ConflictResolutionAction.SaveConflict);
                        }
                        else
                        {
                            logger.InfoFormat("Conflict detected on file \"{0}\", save copy and replace", destinationFileData.RelativePath);
                            var targetPath = Path.Combine(destinationDirectory, filenameWithConflict);
                            ConflictResolutionAction action = ConflictResolutionAction.SourceWins;
                            // If a copy with this name already exists, no new copy is made, and
                            // SourceWins still replaces the local file.
                            if (!File.Exists(targetPath))
                            {
                                bool succeeded;
                                try
                                {
                                    // bFailIfExists is false, so an existing target would be
                                    // overwritten. A false return means the copy failed, and the
                                    // conflict is then saved rather than overwritten.
                                    succeeded = CopyFile(CreateUnicodePath(destinationFilePath), CreateUnicodePath(targetPath), false);
                                }
                                catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException)
                                {
                                    // Without kernel32 (Mono) the managed copy does the same.
                                    File.Copy(destinationFilePath, targetPath, true);
                                    succeeded = true;
                                }
                                if (!succeeded)
                                {
                                    logger.ErrorFormat("Failed to create conflict copy");
                                    action = ConflictResolutionAction.SaveConflict;
                                }
                            }
                            e.SetResolutionAction(action);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Prefixes an absolute path with \\?\, turning "C:\Sync\a.txt" into "\\?\C:\Sync\a.txt".
        /// It needs an absolute path, which callers build from LocalPath.
        /// </summary>
        private static string CreateUnicodePath(string path)
        {
            return string.Format("\\\\?\\{0}", path);
        }


        /// <summary>
        /// Gets the source item's FileData by reading, by name, the field
        /// "unmanagedFileDataRetriever" on the change data and then "managedFileDataRetriever" on
        /// that object. If either field is not found, FirstOrDefault yields null and the GetValue
        /// call throws NullReferenceException.
        /// </summary>
        private static FileData GetSourceDataFromUnmanagedObject(ItemConflictingEventArgs e)
        {
            object unmanagedObject = (from p in e.SourceChangeData.GetType().GetRuntimeFields()
                                      where p.Name == "unmanagedFileDataRetriever"
                                      select p).FirstOrDefault().GetValue(e.SourceChangeData);

            var result = (FileDataRetriever)(from p in unmanagedObject.GetType().GetRuntimeFields()
                                             where p.Name == "managedFileDataRetriever"
                                             select p).FirstOrDefault().GetValue(unmanagedObject);

            return result.FileData;
        }

        private static void LogTrafic(AppliedItemEventArgs e)
        {
            // The remote provider applies local changes, so its changes are logged as server
            // operations. The local provider's changes are logged as client operations. Skip
            // outcomes are logged at debug level on the remote side only.
            if (e.Provider.Equals(Constants.REMOTE_PROVIDER))
            {
                switch (e.ItemChangeType)
                {
                    case ItemChangeType.Create:
                        logger.InfoFormat("Uploading file: {0}", e.NewPath);
                        break;
                    case ItemChangeType.Delete:
                        logger.InfoFormat("Deleting file on server. File: {0}", e.CurrentPath);
                        break;
                    case ItemChangeType.Update:
                        logger.InfoFormat("Updating file on server. File: {0}", e.CurrentPath);
                        break;
                    case ItemChangeType.Rename:
                        logger.InfoFormat("Renaming file {0} to {1} on server.", e.CurrentPath, e.NewPath);
                        break;
                    default:
                        logger.Debug(String.Format("Skipping file. Change type: {0}, Path:{1}", e.ItemChangeType, e.CurrentPath));
                        break;
                }
            }
            else
            {
                switch (e.ItemChangeType)
                {
                    case ItemChangeType.Create:
                        logger.InfoFormat("Downloading file: {0}", e.NewPath);
                        break;
                    case ItemChangeType.Delete:
                        logger.InfoFormat("Deleting file on client. File: {0}", e.CurrentPath);
                        break;
                    case ItemChangeType.Update:
                        logger.InfoFormat("Updating file on client. File: {0}", e.CurrentPath);
                        break;
                    case ItemChangeType.Rename:
                        logger.InfoFormat("Renaming file {0} to {1} on client.", e.CurrentPath, e.NewPath);
                        break;
                }
            }
        }

        /// <summary>
        /// An immutable record of one failed or skipped item. Time is the local time when it was
        /// created, and Id is not assigned here, so it reads 0.
        /// </summary>
        internal class SyncEventItem : ISyncEventItem
        {
            public SyncEventItem(string fullPath, SyncEventType type, Guid rootFolderId)
            {
                FullPath = fullPath;
                Type = type;
                RootFolderId = rootFolderId;
            }
            public int Id { get; }
            public string FullPath { get; }
            public SyncEventType Type { get; }
            public Guid RootFolderId { get; }
            public DateTime Time { get; } = DateTime.Now;
        }

        #region IDisposable Members
        private bool m_Disposed;
        private bool Disposed
        {
            // MethodImplOptions.Synchronized locks on this instance, so the read waits while
            // Dispose, which takes the same lock, is running.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return m_Disposed;
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void Dispose()
        {
            if (!m_Disposed)
            {
                Cleanup();
                m_Disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Runs only when Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~SyncEngine()
        {
            Cleanup();
        }

        /// <summary>
        /// Disposes the timer first, so no new session can start, and then aborts any running one.
        /// Exceptions are logged so that neither Dispose nor the finalizer throws.
        /// </summary>
        private void Cleanup()
        {
            try
            {
                this.m_Timer.Dispose();
                this.Abort();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }
        #endregion
    }
}
