/*
 * Keeps an overlay database in step with sync messages and asks the Windows shell to redraw the
 * affected items. The constructor subscribes four handlers on a private ThreadFiber, so every
 * database operation runs one at a time on that fiber's thread, and handlers run only after Start
 * has started the fiber. Each handler opens the data manager inside a TransactionScope, applies
 * its adds or removes, completes the scope, and closes the manager in a finally block. Failures
 * are logged rather than rethrown. Dispose and the finalizer both stop the fiber through Cleanup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Transactions;

using log4net;
using Retlang.Fibers;
using Mellera.OverlayDatabase;
using Mellera.Sync.Helpers;
using Mellera.Sync.Interfaces;
using Mellera.Sync.Messaging;
using Mellera.Sync.Messaging.Messages;
using Mellera.Sync.Common.Helpers;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Mellera.Sync
{
    public class OverlayManager : IOverlayManager, IDisposable
    {
        /// <summary>
        /// Shell change notification entry point; here it is only called with a path string in
        /// dwItem1 and a zero dwItem2.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern void SHChangeNotify(SHChangeNotifyEntry wEventId, SHChangeNotifyFlag uFlags, string dwItem1, IntPtr dwItem2);

        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Shell event ids as a flags enum; of these, only SHCNE_UPDATEITEM is sent by this class.
        /// </summary>
        [Flags]
        private enum SHChangeNotifyEntry
        {
            SHCNE_ALLEVENTS = 0x7FFFFFFF,

            SHCNE_ASSOCCHANGED = 0x08000000,
            SHCNE_ATTRIBUTES = 0x00000800,
            SHCNE_CREATE = 0x00000002,
            SHCNE_DELETE = 0x00000004,
            SHCNE_DRIVEADD = 0x00000100,
            SHCNE_DRIVEADDGUI = 0x00010000,
            SHCNE_DRIVEREMOVED = 0x00000080,
            SHCNE_EXTENDED_EVENT = 0x04000000,
            SHCNE_FREESPACE = 0x00040000,
            SHCNE_MEDIAINSERTED = 0x00000020,
            SHCNE_MEDIAREMOVED = 0x00000040,
            SHCNE_MKDIR = 0x00000008,
            SHCNE_NETSHARE = 0x00000200,
            SHCNE_NETUNSHARE = 0x00000400,
            SHCNE_RENAMEFOLDER = 0x00020000,
            SHCNE_RENAMEITEM = 0x00000001,
            SHCNE_RMDIR = 0x00000010,
            SHCNE_SERVERDISCONNECT = 0x00004000,
            SHCNE_UPDATEDIR = 0x00001000,
            SHCNE_UPDATEIMAGE = 0x00008000,
            SHCNE_UPDATEITEM = 0x00002000,
        }

        /// <summary>
        /// Tells the shell how to read the item arguments; PATHW means dwItem1 is a wide-character
        /// path string, and FLUSHNOWAIT is combined with it on each call.
        /// </summary>
        [Flags]
        private enum SHChangeNotifyFlag
        {
            SHCNF_DWORD = 0x0003,
            SHCNF_IDLIST = 0x0000,
            SHCNF_PATHA = 0x0001,
            SHCNF_PATHW = 0x0005,
            SHCNF_PRINTERA = 0x0002,
            SHCNF_PRINTERW = 0x0006,
            SHCNF_FLUSH = 0x1000,
            SHCNF_FLUSHNOWAIT = 0x2000,
        }

        private readonly IMessageBus m_Bus;

        private readonly IDataManager m_DataManager;

        private readonly IFiber m_Fiber;

        public OverlayManager(IMessageBus messageBus, IDataManager dataManager)
        {
            this.m_Bus = messageBus;
            this.m_DataManager = dataManager;
            // One dedicated thread serves all four subscriptions, so Open/Close pairs from
            // different handlers never overlap on m_DataManager.
            this.m_Fiber = new ThreadFiber();

            // Batch subscriptions gather the messages that arrive during each 1000 ms window and
            // deliver them as one list, so many overlay changes share a single transaction.
            this.m_Bus.OnSetOverlay.SubscribeToBatch(this.m_Fiber, this.SetOverlay, 1000);
            this.m_Bus.OnRemoveOverlay.SubscribeToBatch(this.m_Fiber, this.RemoveOverlay, 1000);
            // Delete and refresh requests are handled one message at a time, without batching.
            this.m_Bus.OnDeleteOverlays.Subscribe(this.m_Fiber, this.DeleteOverlays);
            this.m_Bus.OnRefreshOverlays.Subscribe(this.m_Fiber, this.RefreshOverlays);
        }

        public void Start()
        {
            logger.Debug("Starting overlay manager");

            try
            {
                using (var scope = new TransactionScope())
                {
                    this.m_DataManager.Open();
                    // The argument-free Remove runs before the fiber starts, so no handler can add
                    // rows that this call would then drop; a failure is only logged and startup
                    // carries on.
                    this.m_DataManager.Remove();
                    scope.Complete();
                }
            }
            catch (Exception exception)
            {
                logger.Warn("Failed to remove overlays!", exception);
            }
            finally
            {
                // Close runs even when Open or Remove threw.
                this.m_DataManager.Close();
            }

            ApplicationHelper.SetRegistrySettingPath(ApplicationHelper.GetLocalAppDataDirectory());
            this.m_Fiber.Start();
        }

        private void DeleteOverlays(DeleteOverlaysMessage message)
        {
            try
            {
                using (var scope = new TransactionScope())
                {
                    this.m_DataManager.Open();
                    this.m_DataManager.Remove(message.AppId);
                    scope.Complete();
                }
            }
            catch (Exception exception)
            {
                logger.Error("DeleteOverlays", exception);
            }
            finally
            {
                this.m_DataManager.Close();
            }
        }

        private void RemoveOverlay(IList<RemoveOverlayMessage> messages)
        {
            try
            {
                using (var scope = new TransactionScope())
                {
                    this.m_DataManager.Open();
                    // The whole batch shares one scope: if any Remove throws, Complete is skipped
                    // and none of the batch's removals are committed.
                    foreach (var message in messages)
                    {
                        this.m_DataManager.Remove(message.AppId, message.Path);
                    }

                    scope.Complete();
                }
            }
            catch (Exception exception)
            {
                logger.Error("RemoveOverlay", exception);
            }
            finally
            {
                this.m_DataManager.Close();
            }
        }

        private void SetOverlay(IList<SetOverlayMessage> messages)
        {
            try
            {
                try
                {
                    // The scope is only completed after every message in the batch has been added.
                    using (var scope = new TransactionScope())
                    {
                        this.m_DataManager.Open();
                        foreach (var message in messages)
                        {
                            this.m_DataManager.Add(message.AppId, message.Path, (int)message.Status);
                        }

                        scope.Complete();
                    }
                }
                catch (Exception exception)
                {
                    logger.Error("SetOverlay", exception);
                }
                finally
                {
                    this.m_DataManager.Close();
                }

                // Shell notifications still go out when the database update failed, because the
                // inner catch swallows that error.
                foreach (var message in messages)
                {
                    var path = message.Path;
                    // Walks from the item up to the root so Explorer also redraws every parent
                    // folder, e.g. "C:\a\b.txt", then "C:\a", then "C:\", where GetDirectoryName
                    // returns null and the loop ends.
                    do
                    {
                        SHChangeNotify(SHChangeNotifyEntry.SHCNE_UPDATEITEM, SHChangeNotifyFlag.SHCNF_PATHW | SHChangeNotifyFlag.SHCNF_FLUSHNOWAIT, path, IntPtr.Zero);
                        path = Path.GetDirectoryName(path);
                    }
                    while (path != null);
                }
            }
            catch (Exception exception)
            {
                // An exception thrown inside the notification loop lands here, and the remaining
                // messages in the batch get no notification.
                logger.Error(exception);
            }
        }

        private void RefreshOverlays(RefreshOverlaysMessage message)
        {
            var stopwatch = Stopwatch.StartNew();
            // The replica id string is the key for both the Remove below and every Add, so a
            // refresh replaces exactly this replica's rows.
            var appId = message.SyncSetting.LocalReplicaId.ToString();

            try
            {
                // A two-minute timeout is used instead of the default, because the scope covers a
                // walk of the whole local folder tree.
                using (var scope = new TransactionScope(TransactionScopeOption.Required, new TimeSpan(0, 2, 0)))
                {
                    this.m_DataManager.Open();
                    // Old rows are removed and new ones added inside one scope; Complete is
                    // reached only after the full enumeration, so an exception anywhere leaves the
                    // scope uncompleted.
                    this.m_DataManager.Remove(appId);

                    // Enumerates files and folders at every depth below the sync root.
                    foreach (var entry in Directory.EnumerateFileSystemEntries(message.SyncSetting.LocalPath, "*.*", SearchOption.AllDirectories))
                    {
                        // The relative path drops the root plus one separator character, the root
                        // taken without a trailing separator: for "C:\Sync" or "C:\Sync\" and the
                        // entry "C:\Sync\a\b.txt" it gives "a\b.txt".
                        var path = entry.Substring(message.SyncSetting.LocalPath.TrimEnd('\\', '/').Length + 1);
                        // The bare name is only matched against the excluded-file patterns; folder
                        // exclusion uses the relative path.
                        var name = Path.GetFileName(entry);

                        // Exclusion is checked before the synced list, so an excluded entry is
                        // stored as Ignored even when it also appears in message.Paths. An
                        // entry that matches neither check gets no row at all.
                        if (PatternMatcher.HasPath(message.SyncSetting.ExcludedFolders, path)
                            || PatternMatcher.StrictMatchPattern(message.SyncSetting.ExcludedFiles, name))
                        {
                            // The stored path is the full entry path, even though matching above
                            // used the relative path.
                            this.m_DataManager.Add(appId, entry, (int)OverlayStatus.Ignored);
                        }
                        else if (message.Paths.Contains(path))
                        {
                            this.m_DataManager.Add(appId, entry, (int)OverlayStatus.Nornal);
                        }
                    }

                    scope.Complete();
                }
            }
            catch (Exception e)
            {
                logger.Error("RefreshOverlayIcons failed!", e);
            }
            finally
            {
                // Closing and timing happen on both success and failure, so the logged time also
                // covers failed refreshes.
                this.m_DataManager.Close();
                stopwatch.Stop();
                logger.DebugFormat("Refresh overlay total time elapsed: {0}", stopwatch.Elapsed);
            }
        }


        /// <summary>
        /// Stops the fiber and ignores any exception from disposing it; both Dispose and the
        /// finalizer call this.
        /// </summary>
        private void Cleanup()
        {
            try
            {
                if (this.m_Fiber != null)
                {
                    this.m_Fiber.Dispose();
                }
            }
            catch (Exception) { }
        }

        #region IDisposable Members

        /// <summary>
        /// Set by Dispose after Cleanup so that repeated Dispose calls do nothing.
        /// </summary>
        private bool m_Disposed;


        /// <summary>
        /// Runs only if Dispose was never called, since Dispose suppresses finalization.
        /// </summary>
        ~OverlayManager()
        {
            Cleanup();
        }

        /// <summary>
        /// Synchronized on the instance, like Dispose, so a read cannot interleave with a Dispose
        /// in progress.
        /// </summary>
        private bool Disposed
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return m_Disposed; }
        }

        /// <summary>
        /// Disposes the overlay manager
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Dispose()
        {
            // Cleanup runs before the flag is set, and SuppressFinalize stops the finalizer from
            // calling Cleanup a second time.
            if (!m_Disposed)
            {
                Cleanup();
                m_Disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        #endregion
    }
}
