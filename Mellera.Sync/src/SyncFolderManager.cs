/*
 * Binds one local folder to a SyncEngine. A FileSystemWatcher on the folder asks the engine for a
 * sync whenever a relevant local change happens. The engine's events are turned into message-bus
 * publications for overlays, progress, transfer events, status and sync end. Start enables the
 * watcher, locks the folder and runs a first sync, and Stop reverses these steps. A sync that ends
 * with a constraint, corrupted-metadata or concurrent-modification error is restarted a bounded
 * number of times before its end is reported. Two static aggregators count overlapping syncs
 * across instances, so the bus sees one status change or one end message when the last of them
 * finishes.
 */
using log4net;
using Mellera.Sync.Enumerators;
using Mellera.Sync.Events;
using Mellera.Sync.Exceptions;
using Mellera.Sync.Helpers;
using Mellera.Sync.Messaging;
using Mellera.Sync.Messaging.Messages;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Mellera.Sync
{
    internal class SyncFolderManager : IDisposable
    {
        private bool m_Disposed;
        private readonly FileSystemWatcher m_FileSystemWatcher;
        private readonly SyncEngine m_SyncEngine;
       
        private readonly FolderLocker m_FolderLocker;
        private readonly ISyncSetting m_SyncSetting;
        private readonly IMessageBus m_Bus;
        /// <summary>
        /// Shared by ConstraintError and MetadataCorrupted failures, and incremented before each
        /// retry that SyncManager_SyncEnded starts for either of them.
        /// </summary>
        private int m_ConstraintErrorCounter;
        /// <summary>
        /// Because the check is below 2 and nothing resets this counter, an instance retries
        /// ItemDataModifiedConcurrently at most twice over its whole lifetime.
        /// </summary>
        private int m_ItemDataModifiedConcurrentlyCounter;
        /// <summary>
        /// Set after the first enumeration is published and never cleared, so overlay data is
        /// refreshed once per instance, not on every sync.
        /// </summary>
        private bool m_OverlayRefreshed;
        /// <summary>
        /// Cleared when a sync starts and set when a change is applied to the local provider,
        /// meaning content came from the remote side. Its value is reported in the
        /// SyncEndedMessage.
        /// </summary>
        private bool m_HasRemoteChanges;

        /// <summary>
        /// Passed through unchanged into each SyncEndedMessage that this instance publishes.
        /// </summary>
        public bool IsTeam { get; private set; }

        public SyncFolderManager(ISyncSetting syncSetting, bool isTeam, IMessageBus bus)
        {
            m_SyncSetting = syncSetting;
            IsTeam = isTeam;
            m_Bus = bus;

            // The handlers are attached before any sync can run, so the sync started by Start
            // already reports progress, overlays and end events.
            m_SyncEngine = new SyncEngine();
            m_SyncEngine.AppliedChange += SyncManager_AppliedChange;
            m_SyncEngine.ApplyingChange += SyncManager_ApplyingChange;
            m_SyncEngine.ProgressChanged += SyncManager_ProgressChanged;
            m_SyncEngine.StateChange += SyncManager_StateChange;
            m_SyncEngine.SyncEnded += SyncManager_SyncEnded;

            m_SyncEngine.SyncStarted += SyncManager_SyncStarted;
            m_SyncEngine.Enumerate += SyncManager_Enumerate;



            // The watcher raises no events until Start sets EnableRaisingEvents, so no file event
            // can trigger a sync during construction.
            m_FileSystemWatcher = new FileSystemWatcher();
            SetupWatcher();

            m_FolderLocker = new FolderLocker();
        }

        /// <summary>
        /// Created, changed, renamed and deleted events all go to one handler, which decides
        /// whether to sync. Subdirectories are included, so a change anywhere under LocalPath
        /// counts.
        /// </summary>
        private void SetupWatcher()
        {
            m_FileSystemWatcher.Created += FileSystemWatcher_Changed;
            m_FileSystemWatcher.Changed += FileSystemWatcher_Changed;
            m_FileSystemWatcher.Renamed += FileSystemWatcher_Changed;
            m_FileSystemWatcher.Deleted += FileSystemWatcher_Changed;
            m_FileSystemWatcher.Error += FileSystemWatcher_Error;
            m_FileSystemWatcher.IncludeSubdirectories = true;
            m_FileSystemWatcher.Path = m_SyncSetting.LocalPath;
        }

        /// <summary>
        /// The watcher is enabled before the first sync, so changes made while that sync runs still
        /// raise events and request another sync.
        /// </summary>
        public void Start()
        {
            m_FileSystemWatcher.EnableRaisingEvents = true;
            m_FolderLocker.Lock(m_SyncSetting.LocalPath);
            m_SyncEngine.Sync(m_SyncSetting);
        }

        /// <summary>
        /// Aborts the running sync before disabling the watcher and unlocking the folder. Cleanup
        /// calls this too, so both Dispose and the finalizer stop everything.
        /// </summary>
        public void Stop()
        {
            m_SyncEngine.Abort();
            m_FileSystemWatcher.EnableRaisingEvents = false;
            m_FolderLocker.UnLock();
        }

        /// <summary>
        /// Requests a sync with the same settings, without touching the watcher or the folder lock.
        /// </summary>
        internal void DoSync()
        {
            m_SyncEngine.Sync(m_SyncSetting);
        }

        private void SyncManager_SyncStarted(object sender, EventArgs e)
        {
            // Cleared for each run, so the flag reported at SyncEnded reflects only the changes
            // applied during this run.
            m_HasRemoteChanges = false;
            m_Bus.OnSyncStarted.Publish(new EmptyMessage());
        }

        private void SyncManager_Enumerate(object sender, IEnumerable<string> files)
        {
            RefreshOverlay(files);
        }

        /// <summary>
        /// Copies the file list with ToArray for the message. Later enumerations are ignored
        /// because the flag stays set.
        /// </summary>
        private void RefreshOverlay(IEnumerable<string> files)
        {
            if (!m_OverlayRefreshed)
            {
                logger.InfoFormat("Refresh overlay data for: {0}", m_SyncSetting.LocalPath);
                m_Bus.OnRefreshOverlays.Publish(new RefreshOverlaysMessage(m_SyncSetting, files.ToArray()));
                m_OverlayRefreshed = true;
            }
        }

        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private void SyncManager_SyncEnded(object sender, SyncEndedEventArgs e)
        {
            // Stays true unless a retry is started below. A retried sync raises its own SyncEnded
            // later, and that call then decides whether to publish.
            var publishEvent = true;

            // Reports the end to the shared state aggregator as a change from Downloading to
            // Ready. The aggregator publishes it only when its count of running syncs drops below
            // 1.
            SyncStateChangedEventAggregator.SyncEnded(m_Bus, new SyncStateChangedEventArgs(new Microsoft.Synchronization.SyncOrchestratorStateChangedEventArgs(Microsoft.Synchronization.SyncOrchestratorState.Downloading, Microsoft.Synchronization.SyncOrchestratorState.Ready)));

            var syncEngineException = e.Error;
            if (syncEngineException != null)
            {
                // ConstraintError and MetadataCorrupted are retried at most 3 times together, so
                // metadata that cannot be deleted does not restart the sync for ever. Neither
                // counter is ever reset, so the limit covers this instance's whole lifetime, not
                // one sync.
                if ((syncEngineException.StatusCode == StatusCode.ConstraintError || syncEngineException.StatusCode == StatusCode.MetadataCorrupted) && m_ConstraintErrorCounter < 3)
                {
                    logger.Warn("Constraint error detected, remove metadata files and try again", syncEngineException);
                    m_ConstraintErrorCounter++;
                    try
                    {
                        // Set before the deletes so that, even if a delete throws, the end message
                        // is suppressed in favour of the retry started in finally.
                        publishEvent = false;
                        // Remove sync metadata files to syncronize from scratch (slow but it will work in most cases)
                        File.Delete(Path.Combine(Common.Helpers.ApplicationHelper.GetLocalAppDataDirectory(), m_SyncSetting.LocalReplicaId + ".md"));
                        // Deletes both replicas' metadata, local and remote. Each file is named
                        // after its replica id with an .md extension and sits in the local app
                        // data directory.
                        File.Delete(Path.Combine(Common.Helpers.ApplicationHelper.GetLocalAppDataDirectory(), m_SyncSetting.RemoteReplicaId + ".md"));
                    }
                    catch
                    {
                        // Who cares, syncronization will fail...
                    }
                    finally
                    {
                        // Placed in finally so the retry runs whether or not the deletes
                        // succeeded.
                        m_SyncEngine.Sync(m_SyncSetting);
                    }
                }
                else if (syncEngineException.StatusCode == StatusCode.ItemDataModifiedConcurrently && m_ItemDataModifiedConcurrentlyCounter < 2)
                {
                    // Example: the first two concurrent-modification failures each restart the
                    // sync without a message, and the third is published with its error.
                    m_ItemDataModifiedConcurrentlyCounter++;
                    publishEvent = false;
                    m_SyncEngine.Sync(m_SyncSetting);
                }
            }

            if (publishEvent)
            {
                // Reached on success, on other errors, and once the retry limits are spent. The
                // exception, which may be null, is handed on to subscribers.
                m_Bus.OnSyncEnded.Publish(new SyncEndedMessage(e.UpdateClients, m_HasRemoteChanges, e.ChangedDirectoies, IsTeam, syncEngineException));
            }
        }

        private void SyncManager_StateChange(object sender, SyncStateChangedEventArgs e)
        {
            // Forwards every engine state change to the shared aggregator, which decides what
            // reaches the bus.
            SyncStateChangedEventAggregator.StateChanged(m_Bus, e);
        }

        private void SyncManager_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // TotalWork and CompletedWork are cast to int for the message. The provider enum is
            // converted to the messaging enum by its numeric value.
            m_Bus.OnProgressChanged.Publish(new ProgressChangedMessage(m_SyncSetting.LocalReplicaId, (int)e.TotalWork, (int)e.CompletedWork, (Messaging.Messages.Provider)e.ProgressProvider));
        }

        private void SyncManager_ApplyingChange(object sender, ApplyingItemEventArgs e)
        {
            // For a create or rename, the new path is the one that will exist, so GetRelativePath
            // picks it. Every other change type uses the current path.
            var fullPath = Path.Combine(m_SyncSetting.LocalPath, GetRelativePath(e));
            // Skipped changes are marked Ignored, deletes get no overlay here because
            // AppliedChange removes it, and every other change is marked Added while in progress.
            if (e.SkipChange)
            {
                m_Bus.OnSetOverlay.Publish(new SetOverlayMessage(m_SyncSetting.LocalReplicaId.ToString(), fullPath, OverlayStatus.Ignored));
            }
            else if (e.ItemChangeType != ItemChangeType.Delete)
            {
                m_Bus.OnSetOverlay.Publish(new SetOverlayMessage(m_SyncSetting.LocalReplicaId.ToString(), fullPath, OverlayStatus.Added));
            }

            LogChange("Applying", e.Provider, e.ItemChangeType, e.CurrentPath, e.NewPath);
        }

        private void SyncManager_AppliedChange(object sender, AppliedItemEventArgs e)
        {
            string fullPath;
            // Sets the final overlay. Created or renamed items are marked at their new path and
            // updates at their current path. Deletes have their overlay removed, and any other
            // change type is marked Ignored.
            switch (e.ItemChangeType)
            {
                case ItemChangeType.Create:
                case ItemChangeType.Rename:
                      fullPath = Path.Combine(m_SyncSetting.LocalPath, e.NewPath);
                      m_Bus.OnSetOverlay.Publish(new SetOverlayMessage(m_SyncSetting.LocalReplicaId.ToString(), fullPath, OverlayStatus.Nornal));
                    break;

                case ItemChangeType.Update:
                       fullPath = Path.Combine(m_SyncSetting.LocalPath, e.CurrentPath);
                      m_Bus.OnSetOverlay.Publish(new SetOverlayMessage(m_SyncSetting.LocalReplicaId.ToString(), fullPath, OverlayStatus.Nornal));
                    break;

                case ItemChangeType.Delete:
                    // Uses NewPath when it is present and falls back to CurrentPath.
                    fullPath = Path.Combine(m_SyncSetting.LocalPath, !string.IsNullOrEmpty(e.NewPath) ? e.NewPath : e.CurrentPath);
                    m_Bus.OnRemoveOverlay.Publish(new RemoveOverlayMessage(m_SyncSetting.LocalReplicaId.ToString(), fullPath));
                    break;
                default:
                       fullPath = Path.Combine(m_SyncSetting.LocalPath, !string.IsNullOrEmpty(e.NewPath) ? e.NewPath : e.CurrentPath);
                    m_Bus.OnSetOverlay.Publish(new SetOverlayMessage(m_SyncSetting.LocalReplicaId.ToString(), fullPath, OverlayStatus.Ignored));
                    break;
            }

            // The provider names the side the change was applied to. A change applied to Local
            // came from the remote side, so it gets the Remote* event types. A change applied to
            // Remote is an upload, so it gets the Local* types.
            if (Events.Provider.Local.ToString().Equals(e.Provider, StringComparison.InvariantCultureIgnoreCase))
            {
                switch (e.ItemChangeType)
                {
                    case ItemChangeType.Create:
                        // This is a download
                        fullPath = Path.Combine(m_SyncSetting.LocalPath, e.NewPath);
                        m_Bus.OnSyncTransferEvent.Publish(new SyncTransferEventMessage(fullPath, DateTime.Now, TransferEventType.RemoteCreate));
                        break;
                    // Only the last path segments are compared: a/x.txt to b/x.txt counts as a
                    // move, while a/x.txt to a/y.txt counts as a rename.
                    case ItemChangeType.Rename:
                        fullPath = Path.Combine(m_SyncSetting.LocalPath, e.NewPath);
                        // Same file name means this is a move
                        if (Path.GetFileName(e.CurrentPath).Equals(Path.GetFileName(e.NewPath)))
                        {
                            m_Bus.OnSyncTransferEvent.Publish(new SyncTransferEventMessage(fullPath, DateTime.Now, TransferEventType.RemoteMove));
                        }
                        else // This is a rename
                        {
                            m_Bus.OnSyncTransferEvent.Publish(new SyncTransferEventMessage(fullPath, DateTime.Now, TransferEventType.RemoteRename));
                        }
                        break;
                    case ItemChangeType.Update:
                        fullPath = Path.Combine(m_SyncSetting.LocalPath, e.CurrentPath);
                        m_Bus.OnSyncTransferEvent.Publish(new SyncTransferEventMessage(fullPath, DateTime.Now, TransferEventType.RemoteUpdate));
                        break;
                    case ItemChangeType.Delete:
                        fullPath = Path.Combine(m_SyncSetting.LocalPath, e.CurrentPath);
                        m_Bus.OnSyncTransferEvent.Publish(new SyncTransferEventMessage(fullPath, DateTime.Now, TransferEventType.RemoteDelete));
                        break;
                }
            }
            else if (Events.Provider.Remote.ToString().Equals(e.Provider, StringComparison.InvariantCultureIgnoreCase))
            {
                switch (e.ItemChangeType)
                {
                    case ItemChangeType.Create: // This is an upload
                        fullPath = Path.Combine(m_SyncSetting.LocalPath, e.NewPath);
                        m_Bus.OnSyncTransferEvent.Publish(new SyncTransferEventMessage(fullPath, DateTime.Now, TransferEventType.LocalCreate));
                        break;
                    case ItemChangeType.Rename:
                        fullPath = Path.Combine(m_SyncSetting.LocalPath, e.NewPath);
                        if (Path.GetFileName(e.CurrentPath).Equals(Path.GetFileName(e.NewPath)))
                        {
                            //this is a move
                            m_Bus.OnSyncTransferEvent.Publish(new SyncTransferEventMessage(fullPath, DateTime.Now, TransferEventType.LocalMove));
                        }
                        else // This is a rename
                        {
                            m_Bus.OnSyncTransferEvent.Publish(new SyncTransferEventMessage(fullPath, DateTime.Now, TransferEventType.LocalRename));
                        }

                        break;
                    case ItemChangeType.Update:
                        fullPath = Path.Combine(m_SyncSetting.LocalPath, e.CurrentPath);
                        m_Bus.OnSyncTransferEvent.Publish(new SyncTransferEventMessage(fullPath, DateTime.Now, TransferEventType.LocalUpdate));
                        break;
                    case ItemChangeType.Delete:
                        fullPath = Path.Combine(m_SyncSetting.LocalPath, e.CurrentPath);
                       m_Bus.OnSyncTransferEvent.Publish(new SyncTransferEventMessage(fullPath, DateTime.Now, TransferEventType.LocalDelete));
                        break;

                }
            }

            // Only changes applied to the local provider set the flag. Once it is true, it stays
            // true until the next sync starts.
            if (!m_HasRemoteChanges)
            {
                if (Events.Provider.Local.ToString().Equals(e.Provider, StringComparison.InvariantCultureIgnoreCase))
                {
                    m_HasRemoteChanges = true;
                }
            }

            LogChange("Applied", e.Provider, e.ItemChangeType, e.CurrentPath, e.NewPath);
        }

        private static string GetRelativePath(ApplyingItemEventArgs e)
        {
            if (e.ItemChangeType == ItemChangeType.Create || e.ItemChangeType == ItemChangeType.Rename)
                return e.NewPath;
            return e.CurrentPath;
        }

        private void FileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            logger.DebugFormat("{0} : {1}", e.ChangeType, e.FullPath);
            // Any exception from the overlay update, the pattern matching or Sync is logged and
            // swallowed, so one bad event does not stop later events from being handled.
            try
            {
                // Runs before the blacklist check, so excluded items still get an Ignored overlay
                // or lose their overlay even though they never trigger a sync.
                UpdateExcludedOverlay(e.FullPath, e.ChangeType);
                if (Blacklisted(e.FullPath))
                {
                    logger.Debug("No sync - Blacklisted");
                    return;
                }
                // A Changed event on a directory is dropped here and does not request a sync.
                if (e.ChangeType == WatcherChangeTypes.Changed && Directory.Exists(e.FullPath))
                {
                    logger.Debug("No sync - Path is dir and changetype is changed");
                    return;
                }
                // Each remaining event calls Sync once, so a burst of file events results in many
                // Sync calls on the engine.
                m_SyncEngine.Sync(m_SyncSetting);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Errors other than a buffer overflow are neither logged nor acted on.
        /// </summary>
        private void FileSystemWatcher_Error(object sender, ErrorEventArgs e)
        {
            // On overflow the buffer grows from its default 8192 bytes to 64 KB, a warning is
            // logged and a sync is asked for, which picks up the changes whose events were lost.
            if (e.GetException().GetType() == typeof(InternalBufferOverflowException))
            {
                m_FileSystemWatcher.InternalBufferSize = 65536;
                logger.Warn("File watcher overflow", e.GetException());
                m_SyncEngine.Sync(m_SyncSetting);
            }
        }

        /// <summary>
        /// An item counts as excluded when an excluded-folder entry matches its full path or an
        /// excluded-file pattern matches its bare file name.
        /// </summary>
        private bool Blacklisted(string fullPath)
        {
            var fileName = Path.GetFileName(fullPath);
            return PatternMatcher.HasPath(m_SyncSetting.ExcludedFolders, fullPath) || PatternMatcher.StrictMatchPattern(m_SyncSetting.ExcludedFiles, fileName);
        }

        private void UpdateExcludedOverlay(string fullPath, WatcherChangeTypes changeType)
        {
            // Paths longer than Constants.MAX_PATH get no overlay change at all.
            if (fullPath.Length > Constants.MAX_PATH)
            {
                return;
            }
            // Strips LocalPath plus one separator. Example: with LocalPath C:\Sync and path
            // C:\Sync\docs\a.txt, relativePath is docs\a.txt, and folder matching here uses that
            // relative form.
            var relativePath = fullPath.Substring(m_SyncSetting.LocalPath.Length + 1);
            var fileName = Path.GetFileName(fullPath);
            var blacklisted = PatternMatcher.HasPath(m_SyncSetting.ExcludedFolders, relativePath) || PatternMatcher.StrictMatchPattern(m_SyncSetting.ExcludedFiles, fileName);
            // Only the deletion of an excluded item removes its overlay here, and only a creation
            // sets one. Changed and Renamed events, and deletions of items that are not excluded,
            // publish nothing.
            if (blacklisted && changeType == WatcherChangeTypes.Deleted)
            {
                m_Bus.OnRemoveOverlay.Publish(new RemoveOverlayMessage(m_SyncSetting.LocalReplicaId.ToString(), fullPath));
            }
            else
            {
                if (changeType == WatcherChangeTypes.Created)
                {
                    m_Bus.OnSetOverlay.Publish(new SetOverlayMessage(m_SyncSetting.LocalReplicaId.ToString(), fullPath, blacklisted ? OverlayStatus.Ignored : OverlayStatus.Added));
                }
            }
        }

        /// <summary>
        /// Logs at debug level with absolute paths. Creates show the new path, renames show both
        /// paths with the type name in lower case, and every other type shows the current path.
        /// </summary>
        private void LogChange(string prefix, string provider, ItemChangeType changeType, string currentPath, string newPath)
        {
            switch (changeType)
            {
                case ItemChangeType.Create:
                    logger.Debug(string.Format("{0} {1} {2} on \"{3}\"", prefix, provider, changeType, Path.Combine(m_SyncSetting.LocalPath, newPath)));
                    break;
                case ItemChangeType.Delete:
                    logger.Debug(string.Format("{0} {1} {2} on \"{3}\"", prefix, provider, changeType, Path.Combine(m_SyncSetting.LocalPath, currentPath)));
                    break;
                case ItemChangeType.Rename:
                    logger.Debug(string.Format("{0} {1} {2} from \"{3}\" to \"{4}\"", prefix, provider, changeType.ToString().ToLower(), Path.Combine(m_SyncSetting.LocalPath, currentPath), Path.Combine(m_SyncSetting.LocalPath, newPath)));
                    break;
                case ItemChangeType.Update:
                    logger.Debug(string.Format("{0} {1} {2} on \"{3}\"", prefix, provider, changeType, Path.Combine(m_SyncSetting.LocalPath, currentPath)));
                    break;
                default:
                    logger.Debug(string.Format("{0} {1} {2} on \"{3}\"", prefix, provider, changeType, Path.Combine(m_SyncSetting.LocalPath, currentPath)));
                    break;
            }
        }

        #region AutoCleanUp

        /// <summary>
        /// Runs Cleanup only when Dispose was never called, because Dispose suppresses
        /// finalization.
        /// </summary>
        ~SyncFolderManager()
        {
            Cleanup();
        }

        /// <summary>
        /// Method to cleanup any resources
        /// </summary>
        private void Cleanup()
        {
            // Stop runs first, so the engine is aborted and the folder unlocked while those
            // objects are still usable. Every exception is swallowed, so neither Dispose nor the
            // finalizer throws from here.
            try
            {
                Stop();
                if (m_FolderLocker != null)
                {
                    m_FolderLocker.Dispose();
                }
                if (m_FileSystemWatcher != null)
                {
                    m_FileSystemWatcher.Dispose();
                }
                if (m_SyncEngine != null)
                {
                    m_SyncEngine.Dispose();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The synchronized getter reads the flag under the same instance lock that Dispose holds.
        /// </summary>
        private bool Disposed
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return m_Disposed;
            }
        }

        /// <summary>
        /// Synchronized on this instance, so concurrent Dispose calls run Cleanup at most once. The
        /// flag is set only after Cleanup returns.
        /// </summary>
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

        #endregion
    }

    /// <summary>
    /// Its fields are static, so it counts overlapping syncs across all SyncFolderManager
    /// instances. The bus gets one Ready status when the last sync ends rather than one per folder.
    /// </summary>
    internal static class SyncStateChangedEventAggregator
    {
        /// <summary>
        /// Incremented on each Downloading state and decremented on each SyncEnded. It is set back
        /// to 0 whenever a decrement leaves it below 1.
        /// </summary>
        private static volatile int counter;

        private static readonly object lockObj = new object();

        public static void StateChanged(IMessageBus bus, SyncStateChangedEventArgs e)
        {
            lock (lockObj)
            {
                // Ready is never published here, only by SyncEnded, so an engine that reaches
                // Ready does not flip the shared status while other syncs are still counted.
                if (e.NewState == Enumerators.SyncState.Ready)
                {
                    return;
                }

                if (e.NewState == Enumerators.SyncState.Downloading)
                {
                    counter++;
                }
                bus.OnStatusChanged.Publish(new SyncStateChangedMessage(e.OldState, e.NewState));
            }
        }

        public static void SyncEnded(IMessageBus bus, SyncStateChangedEventArgs e)
        {
            lock (lockObj)
            {
                // Example: two folders downloading make the counter 2. The first end brings it to
                // 1 and publishes nothing, and the second brings it to 0 and publishes Downloading
                // to Ready. An end with no prior Downloading takes it to -1, publishes, and resets
                // it to 0.
                counter--;
                if (counter < 1)
                {
                    bus.OnStatusChanged.Publish(new SyncStateChangedMessage(e.OldState, e.NewState));
                    counter = 0;
                }
            }
        }

        /// <summary>
        /// Clears the count under the same lock, so the next SyncEnded publishes Ready.
        /// </summary>
        public static void Reset()
        {
            lock (lockObj)
            {
                counter = 0;
            }
        }
    }

    /// <summary>
    /// Merges sync-end outcomes across overlapping runs, pairing each Start with a Stop. The end
    /// message is published once the count falls below 1 and carries only the last exception
    /// recorded.
    /// </summary>
    internal static class SyncEndedEventAggregator
    {
        private static volatile int startCounter;

        /// <summary>
        /// Holds every exception passed to Stop since the last publish, null ones included. Only
        /// the last one is sent, and then the list is cleared.
        /// </summary>
        private static readonly List<SyncEngineException> exceptions = new List<SyncEngineException>();

        private static readonly object lockObj = new object();

        public static void Start()
        {
            // Under the lock, like the decrement in Stop, so two starts at once both count.
            lock (lockObj)
            {
                startCounter++;
            }
        }

        public static void Stop(IMessageBus bus, SyncEngineException ex)
        {
            lock (lockObj)
            {
                startCounter--;
                exceptions.Add(ex);
                if (startCounter < 1)
                {
                    // This message carries fixed false flags and an empty changed-directory list,
                    // unlike the per-folder end message.
                    bus.OnSyncEnded.Publish(new SyncEndedMessage(false, false, new Guid[0], false, exceptions.Last()));
                    exceptions.Clear();
                    startCounter = 0;
                }
            }
        }
    }
}
