/*
 * Keeps one SyncFolderManager per stored sync folder, building them all on start and disposing
 * them all on stop. Start and Stop only post a message to a channel handled on a private fiber, so
 * bursts of requests from network and power events collapse to the latest one and run one at a
 * time. Moving a folder, changing exclusions and unlinking call StopImplementation directly,
 * update the stored folder rows and metadata inside a TransactionScope, and then, except for
 * unlinking, queue a restart. Initialize must run before Start or Stop do anything, because the
 * state-change channel is only created there.
 */
using log4net;
using Microsoft.Synchronization.Files;
using Microsoft.Win32;
using Retlang.Channels;
using Retlang.Fibers;
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Services;
using Mellera.Sync.BaseResources;
using Mellera.Sync.Common.Dao;
using Mellera.Sync.Common.Entities;
using Mellera.Sync.Common.Extensions;
using Mellera.Sync.Common.Helpers;
using Mellera.Sync.Exceptions;
using Mellera.Sync.Helpers;
using Mellera.Sync.Interfaces;
using Mellera.Sync.Messaging;
using Mellera.Sync.Messaging.Messages;
using Mellera.Sync.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Tasks;
using System.Transactions;

namespace Mellera.Sync
{
    public class SyncManager : ISyncManager, IDisposable
    {
        private readonly ISyncFolderDao m_SyncFolderDao;
        private readonly ISyncEventDao m_SyncEventDao;
        private readonly ITransferEventDao m_TransferEventDao;
        private readonly IMessageBus m_Bus;
        /// <summary>
        /// Pool fiber started in the constructor; the bus subscriptions and the state-change
        /// channel run their handlers on it, one at a time.
        /// </summary>
        private readonly IFiber m_Fiber;
        private readonly IIdentityService m_IdentityService;
        private readonly ISyncClientsService m_SyncClientsService;
        private readonly ISettingsService m_SettingsService;
        private readonly ITokenStore m_TokenStore;
        private bool m_Disposed;

        /// <summary>
        /// Null until Initialize, so Start and Stop before that are no-ops through the
        /// null-conditional call.
        /// </summary>
        private IChannel<DoStateChangeMessage> DoStateChangeChannel { get; set; }

        /// <summary>
        /// An empty list means stopped: StartImplementation treats any entry as already started,
        /// and StopImplementation clears it.
        /// </summary>
        private List<SyncFolderManager> m_SyncFolderManagers = new List<SyncFolderManager>();

        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Per-folder configuration built by CreateSetting and handed to SyncFolderManager; the
        /// exclusion lists start empty, so they are never null unless a caller sets them so.
        /// </summary>
        private class Setting : ISyncSetting
        {
            public Guid LicenseId { get; set; }
            public Guid LocalReplicaId { get; set; }
            public Guid RemoteReplicaId { get; set; }
            public Guid RootFolderId { get; set; }

            public string LicenseName { get; set; }

            public string LocalPath { get; set; }

            public string MetaDataDirectory { get; set; }

            public long MaxUploadFileSize { get; set; }

            public bool IsTeam { get; set; }

            public IEnumerable<string> ExcludedFolders { get; set; }
            public IEnumerable<string> ExcludedFiles { get; set; }

            public Setting()
            {
                ExcludedFolders = new List<string>();
                ExcludedFiles = new List<string>();
            }
        }

        /// <summary>
        /// Copy of an ISyncFolder whose local path can be changed, used by MoveSyncFolder to save a
        /// folder under its new path with the same replica ids and root folder id. Only these five
        /// values are copied.
        /// </summary>
        private class SyncFolder : ISyncFolder
        {
            public SyncFolder(ISyncFolder syncFolder)
            {
                IsTeam = syncFolder.IsTeam;
                LocalPath = syncFolder.LocalPath;
                LocalReplicaId = syncFolder.LocalReplicaId;
                RemoteReplicaId = syncFolder.RemoteReplicaId;
                RootFolderId = syncFolder.RootFolderId;
            }

            public bool IsTeam { get; }

            public string LocalPath { get; private set; }

            public Guid LocalReplicaId { get; }

            public Guid RemoteReplicaId { get; }

            public Guid RootFolderId { get; }

            public void ChangeLocalPath(string newLocalPath)
            {
                LocalPath = newLocalPath;
            }

        }

        /// <summary>
        /// Checks each stored dependency for null, then creates and starts the fiber; no
        /// subscriptions are made until Initialize.
        /// </summary>
        public SyncManager(IMessageBus bus,
            IIdentityService identityService,
            IInternalClientService internalClientService,
            ISyncClientsService syncClientService,
            ISettingsService settingsService,
            ITokenStore tokenStore,
            ISyncFolderDao syncFolderDao,
            ISyncEventDao syncEventDao,
            ITransferEventDao transferEventDao)
        {
            m_IdentityService = identityService ?? throw new ArgumentNullException(nameof(identityService));
            m_SyncClientsService = syncClientService ?? throw new ArgumentNullException(nameof(syncClientService));
            m_SettingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
            m_SyncFolderDao = syncFolderDao ?? throw new ArgumentNullException(nameof(syncFolderDao));
            m_SyncEventDao = syncEventDao ?? throw new ArgumentNullException(nameof(syncEventDao));
            m_TransferEventDao = transferEventDao ?? throw new ArgumentNullException(nameof(transferEventDao));
            m_TokenStore = tokenStore ?? throw new ArgumentNullException(nameof(tokenStore));
            m_Bus = bus ?? throw new ArgumentNullException(nameof(bus));
            m_Fiber = new PoolFiber();
            m_Fiber.Start();
        }

        public void Initialize()
        {
            // Network up and down map to a queued Start and Stop on the fiber.
            m_Bus.OnNetworkConnectionDown.Subscribe(m_Fiber, OnNetworkConnectionDown);
            m_Bus.OnNetworkConnectionUp.Subscribe(m_Fiber, OnNetworkConnectionUp);
            // With SubscribeToLast, only the last sync-ended message in each 500 ms window reaches
            // OnSyncEnded.
            m_Bus.OnSyncEnded.SubscribeToLast(m_Fiber, OnSyncEnded, 500);
            DoStateChangeChannel = new Channel<DoStateChangeMessage>();
            // A 5 ms window means a quick Stop then Start runs only the Start, the later request.
            DoStateChangeChannel.SubscribeToLast(m_Fiber, DoStateChange, 5);
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
        }

        /// <summary>
        /// Registers this computer under a fresh id and creates the home folder row and shortcut,
        /// plus the team ones only when the account has team sync and createCommon is true. If
        /// anything throws before Complete, work enlisted in the scope is rolled back, but
        /// shortcuts and the remote registration already made stay.
        /// </summary>
        public async Task CreateSyncFolders(string localPath, string computerName, bool createCommon)
        {
            var computerId = Guid.NewGuid();
            using (var tx = new TransactionScope())
            {
                var homeFavouriteName = BaseResources.ResourceHelper.Explorer_FavouriteName_Home;
                var teamFavouriteName = BaseResources.ResourceHelper.Explorer_FavouriteName_Team;

                var visualHomeSyncFolderName = BaseResources.ResourceHelper.Explorer_SyncFolderName_Home;
                var visualTeamSyncFolderName = BaseResources.ResourceHelper.Explorer_SyncFolderName_Team;

                var diskHomeFolder = ConfigurationHelper.HomeSyncFolderNameOnDisk;
                var diskTeamFolder = ConfigurationHelper.TeamSyncFolderNameOnDisk;

                var homeFolderFullPath = Path.Combine(localPath, diskHomeFolder);
                var teamFolderFullPath = Path.Combine(localPath, diskTeamFolder);

                var accInfo = await m_SyncClientsService.GetInfoAsync(default(System.Threading.CancellationToken));
                var rootFolders = await m_SettingsService.GetRootFoldersAsync(default(System.Threading.CancellationToken));
                // Single throws unless exactly one root folder of type Files exists; the same
                // holds for Common below.
                var homeRootFolderId = rootFolders.Single(r => r.RootFolderType == RootFolderType.Files).Id;

                // Both replica ids are new random Guids; the last argument marks the folder as
                // team or not.
                m_SyncFolderDao.Save(Guid.NewGuid(), Guid.NewGuid(), homeRootFolderId, homeFolderFullPath, false);

                ApplicationHelper.CreateExplorerShortcut(homeFolderFullPath, visualHomeSyncFolderName, homeFavouriteName, false);

                if (accInfo.HasTeamSync && createCommon)
                {
                    var teamRootFolderId = rootFolders.Single(r => r.RootFolderType == RootFolderType.Common).Id;
                    m_SyncFolderDao.Save(Guid.NewGuid(), Guid.NewGuid(), teamRootFolderId, teamFolderFullPath, true);
                    ApplicationHelper.CreateExplorerShortcut(teamFolderFullPath, visualTeamSyncFolderName, teamFavouriteName, true);
                }

                await m_SyncClientsService.RegisterClientAsync(computerId, computerName, default(System.Threading.CancellationToken));
                // The generated computer id is stored as the license id, which StartImplementation
                // and UnlinkAsync read back.
                ApplicationHelper.SetLicenseId(computerId);
                ApplicationHelper.SetLicenseName(computerName);
                ApplicationHelper.SetAccountId(accInfo.AccountId);
                tx.Complete();
            }
        }

        public ISyncFolder GetHomeSyncFolder()
        {
            ISyncFolder syncFolder;

            using (var tx = new TransactionScope())
            {
                // SingleOrDefault gives null when no home folder is stored and throws if more than
                // one is.
                syncFolder = m_SyncFolderDao.GetAll().SingleOrDefault(sf => !sf.IsTeam);
                tx.Complete();
            }

            return syncFolder;
        }

        public ISyncFolder GetTeamSyncFolder()
        {
            ISyncFolder syncFolder;

            using (var tx = new TransactionScope())
            {
                syncFolder = m_SyncFolderDao.GetAll().SingleOrDefault(sf => sf.IsTeam);
                tx.Complete();
            }

            return syncFolder;
        }

        /// <summary>
        /// Stops all managers, moves or copies the folder under toPath, saves the new path and
        /// queues a restart in finally, even when the move fails. A failed delete of the old folder
        /// after a cross-drive copy is held back until the new path is saved, so the stored path
        /// follows the copied data before the exception reaches the caller.
        /// </summary>
        public void MoveSyncFolder(ISyncFolder syncFolder, string toPath)
        {
            StopImplementation();

            try
            {
                UnSuccessfulSyncFolderDeleteInMoveSyncFolderOperationException possibleException = null;

                try
                {

                    if (syncFolder.IsTeam)
                    {
                        // The on-disk folder name is appended, so toPath is the parent directory:
                        // for example, toPath D:\Data becomes D:\Data\ followed by the team folder
                        // name.
                        toPath = Path.Combine(toPath, ConfigurationHelper.TeamSyncFolderNameOnDisk);

                        this.MoveOrCopySyncFolder(syncFolder, toPath);

                        ApplicationHelper.CreateExplorerShortcut(toPath, BaseResources.ResourceHelper.Explorer_SyncFolderName_Team, BaseResources.ResourceHelper.Explorer_FavouriteName_Team, true);
                    }
                    else
                    {
                        toPath = Path.Combine(toPath, ConfigurationHelper.HomeSyncFolderNameOnDisk);
                        this.MoveOrCopySyncFolder(syncFolder, toPath);

                        ApplicationHelper.CreateExplorerShortcut(toPath, BaseResources.ResourceHelper.Explorer_SyncFolderName_Home, BaseResources.ResourceHelper.Explorer_FavouriteName_Home, false);
                    }
                }
                catch (UnSuccessfulSyncFolderDeleteInMoveSyncFolderOperationException e)
                {
                    possibleException = e;
                }

                //Instead of deleting this sync folder and create a completly new. Simply change the local path.
                using (var tx = new TransactionScope())
                {
                    // Metadata is removed so the next sync of the moved folder starts without
                    // history.
                    syncFolder.DeleteMetadataFiles();
                    var temp = new SyncFolder(syncFolder);
                    temp.ChangeLocalPath(toPath);
                    syncFolder = temp;
                    m_SyncFolderDao.Save(syncFolder);
                    tx.Complete();
                }

                // Overlays are keyed by the local replica id, which the move keeps unchanged.
                m_Bus.OnDeleteOverlays.Publish(new DeleteOverlaysMessage(syncFolder.LocalReplicaId.ToString()));

                if (possibleException != null)
                {
                    throw possibleException;
                }
            }

            catch
            {
                throw;
            }
            finally
            {
                Start();
            }
        }

        /// <summary>
        /// Stores the new exclusion list, drops the folder's metadata so the next run is a full
        /// sync, deletes the local copies of the excluded folders, then queues a restart.
        /// </summary>
        public void SetExcludeFolders(ISyncFolder syncFolder, IEnumerable<string> excludeFolders)
        {
            StopImplementation();

            using (var tx = new TransactionScope())
            {
                if (excludeFolders == null)
                {
                    throw new ArgumentNullException(nameof(excludeFolders));
                }

                m_SyncFolderDao.SetExcludeFolders(syncFolder.LocalReplicaId, excludeFolders);

                syncFolder.DeleteMetadataFiles();

                tx.Complete();
            }

            //IF we remove a folder from exlusion we must re-sync it.
            //We need to remove meta so that we do a full sync.
            //This of course can lead to dupplicate files.

            

            foreach (var folder in excludeFolders)
            {
                // Names are relative to the sync folder: LocalPath C:\Sync\Home with "Photos"
                // deletes C:\Sync\Home\Photos and everything under it; a folder that does not
                // exist is skipped.
                var folderpath = Path.Combine(syncFolder.LocalPath, folder);
                if (Directory.Exists(folderpath)) Directory.Delete(folderpath, true);

            }

            // Only queues the restart; it runs later on the fiber.
            Start();
        }

        public async Task UnlinkAsync()
        {
            //Important, Syncmanagers must be stop becouse they have file locks on metadatafiles.
            StopImplementation();

            using (var tx = new TransactionScope())
            {
                // The server-side client delete is skipped when the stored license id is
                // Guid.Empty.
                var id = ApplicationHelper.GetLicenseId();
                if (id != Guid.Empty)
                {
                    await m_SyncClientsService.DeleteClientAsync(id, default(System.Threading.CancellationToken));
                }

                foreach (var syncFolder in m_SyncFolderDao.GetAll())
                {
                    // Each folder gets its overlays removed and metadata deleted before the folder
                    // rows themselves are deleted below.
                    m_Bus.OnDeleteOverlays.Publish(new DeleteOverlaysMessage(syncFolder.LocalReplicaId.ToString()));
                    syncFolder.DeleteMetadataFiles();
                }
                ApplicationHelper.DeleteApplicationSettings();
                ApplicationHelper.ShowNavigationPaneShortcut(false);

                m_SyncFolderDao.Delete();

                await m_SyncEventDao.DeleteAll(default(System.Threading.CancellationToken));

                await m_TransferEventDao.DeleteAll(default(System.Threading.CancellationToken));
                // The token store is cleared last; nothing restarts the managers after unlinking.
                await m_TokenStore.DeleteAsync(default(System.Threading.CancellationToken));
                tx.Complete();
            }
        }

        public void Start()
        {
            // Returns at once; DoStateChange does the work on the fiber.
            DoStateChangeChannel?.Publish(new DoStateChangeMessage(true));
        }
        public void Stop()
        {
            DoStateChangeChannel?.Publish(new DoStateChangeMessage(false));
        }

        /// <summary>
        /// Runs on the fiber; exceptions are logged instead of propagated, so one failed start or
        /// stop does not affect later messages.
        /// </summary>
        private void DoStateChange(DoStateChangeMessage msg)
        {
            try
            {
                if (msg.DoStart)
                {
                    StartImplementation();
                }
                else
                {
                    StopImplementation();
                }
            }
            catch (Exception e)
            {
                logger.Error("This should not have happend..", e);
            }
        }
        /// <summary>
        /// Builds and starts a manager for each stored folder unless some are already running. It
        /// checks the subscription first, repairs each local folder, records the folder paths in
        /// the registry and starts the managers. Any failure is converted to a SyncEngineException
        /// and published on OnSyncEnded instead of being thrown.
        /// </summary>
        private void StartImplementation()
        {
            SyncEngineException syncengineException = null;

            try
            {
                try
                {
                    //already started
                    if (m_SyncFolderManagers.Any())
                    {
                        return;
                    }

                    logger.Debug("Sync manager start");

                    using (var tx = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                    {
                        //En main-profil och en common-profil per användare tex.
                        var syncFolders = m_SyncFolderDao.GetAll().ToArray();
                        var licensId = ApplicationHelper.GetLicenseId();
                        var licenseName = ApplicationHelper.GetLicenseName();

                        // Task.Run with .Result blocks the fiber until the subscription arrives; a
                        // failed call surfaces as an AggregateException, which the catch below
                        // unwraps.
                        if (Task.Run(() => m_SettingsService.GetSubscriptionAsync(default(System.Threading.CancellationToken))).Result.HasExpired())
                        {
                            throw new SyncEngineException(StatusCode.AccountHasExpired, StatusCode.AccountHasExpired.ToString());
                        }
                        try
                        {
                            foreach (var syncFolder in syncFolders)
                            {
                                ValidateOrRepairLocalFolder(syncFolder);
                                m_SyncFolderManagers.Add(new SyncFolderManager(CreateSetting(syncFolder, licensId, licenseName), syncFolder.IsTeam, m_Bus));
                            }

                            // Paths are written only after every manager is constructed, and
                            // before any of them starts.
                            SetLocalPaths(syncFolders);
                            m_SyncFolderManagers.ForEach(sf => sf.Start());
                        }
                        catch
                        {
                            // A start that fails part way keeps no manager, so the next start
                            // is not taken for one already made.
                            StopImplementation();
                            throw;
                        }

                        tx.Complete();
                    }

                    // The shell extension is enabled only after a complete start;
                    // StopImplementation disables it again.
                    ApplicationHelper.EnableShellExtension(true);
                }
                catch (AggregateException e)
                {
                    //catch connection aggregate exception and rethrow.
                    var exception = e.GetBaseException();
                    // Rethrows the innermost exception with its own stack trace, so Convert sees
                    // the real cause rather than the AggregateException wrapper.
                    ExceptionDispatchInfo.Capture(exception).Throw();
                    throw;
                }
            }
            catch (Exception e)
            {
                syncengineException = e.Convert();
            }

            if (syncengineException != null)
            {
                // OnSyncEnded in this class ignores messages that carry an exception, so this
                // failure only reaches other subscribers.
                m_Bus.OnSyncEnded.Publish(new SyncEndedMessage(false, false, new Guid[] { }, false, syncengineException));
            }
        }
        /// <summary>
        /// Disables the shell extension, disposes each manager and empties the list so the next
        /// start builds fresh ones. Errors are logged and not rethrown.
        /// </summary>
        private void StopImplementation()
        {
            try
            {
                logger.Debug("Sync manager stop");
                ApplicationHelper.EnableShellExtension(false);
                m_SyncFolderManagers.ForEach(sf => sf.Dispose());
                m_SyncFolderManagers.Clear();
            }
            catch (Exception e)
            {
                logger.Error("Failed to stop.", e);
            }
        }
        /// <summary>
        /// Joins the folder paths with ';': C:\S\Home and C:\S\Team give "C:\S\Home;C:\S\Team", one
        /// folder gives its path alone, none gives an empty string.
        /// </summary>
        private void SetLocalPaths(IEnumerable<ISyncFolder> syncFolders)
        {
            var sb = new StringBuilder();

            foreach (var syncFolder in syncFolders)
            {
                if (sb.Length > 0)
                {
                    sb.Append(';');
                }
                sb.Append(syncFolder.LocalPath);
            }

            ApplicationHelper.SetRegistryLocalPath(sb.ToString());
        }

        /// <summary>
        /// Builds one folder's settings from its stored values plus the server policy, which
        /// supplies the maximum upload size and the blacklisted file names. Each call also resets
        /// the process-wide upload and download throttling.
        /// </summary>
        private Setting CreateSetting(ISyncFolder syncFolder, Guid licenseId, string licenseName)
        {
            var setting = new Setting()
            {
                LicenseId = licenseId,
                LicenseName = licenseName,
                MaxUploadFileSize = Task.Run(() => m_SyncClientsService.GetPolicyAsync(default(System.Threading.CancellationToken))).Result.MaxUploadFileSize,

                MetaDataDirectory = ApplicationHelper.GetLocalAppDataDirectory(),
                LocalPath = syncFolder.LocalPath,
                LocalReplicaId = syncFolder.LocalReplicaId,
                RemoteReplicaId = syncFolder.RemoteReplicaId,
                IsTeam = syncFolder.IsTeam,
                RootFolderId = syncFolder.RootFolderId,
                ExcludedFolders = syncFolder.GetExcludeFolders(m_SyncFolderDao),
            };

            // The blacklist is copied into a new list, so the name added below does not change the
            // policy object.
            var excludedFiles = new List<string>(Task.Run(() => m_SyncClientsService.GetPolicyAsync(default(System.Threading.CancellationToken))).Result.BlackList.Files.File);

            // The locker file name is excluded in every sync folder in addition to the server
            // blacklist.
            excludedFiles.Add(".syncfolder.locker");

            setting.ExcludedFiles = excludedFiles;

            UploadThrottling.Instance.MaxTransferSpeed = GetUploadLimit();
            DownloadThrottling.Instance.MaxTransferSpeed = GetDownloadLimit();

            return setting;
        }

        /// <summary>
        /// A client limit of zero or less means unset, and so does one at or above the server
        /// limit. In both cases the server limit is used. KB/s become bytes/s: a client limit of
        /// 300 under a server limit of 1000 gives 300000.
        /// </summary>
        private int GetUploadLimit()
        {
            var serverUploadLimit = Task.Run(() => m_SyncClientsService.GetPolicyAsync(default(System.Threading.CancellationToken))).Result.MaxUploadLimit;
            var clientLimit = ApplicationHelper.GetUploadLimit();

            if (clientLimit <= 0 || clientLimit >= serverUploadLimit)
            {
                // The server value is cast to int before multiplying: a server limit of 800 gives
                // 800000 bytes/s.
                return (int)serverUploadLimit * 1000;
            }

            //Limit is presendted in KB in both server client policy and in gui to user. (KBytes/s)
            //Multiply by 1000 to get Bytes/s
            return clientLimit * 1000;
        }

        /// <summary>
        /// Uses the client setting alone: 250 KB/s becomes 250000 bytes/s.
        /// </summary>
        private int GetDownloadLimit()
        {
            //Doesnt exist from serverpolicy at this time. Add if needed in future

            //Limit is presendted in KB in both server client policy and in gui to user. (KBytes/s)
            //Multiply by 1000 to get Bytes/s
            return ApplicationHelper.GetDownloadLimit() * 1000;
        }

        //Only public as signalr hub on client can call for forcing sync.
        public void DoSync()
        {
            // Runs on the caller's thread; when stopped the list is empty and nothing happens.
            m_SyncFolderManagers.ForEach(sf => sf.DoSync());
        }

        public void DoSync(bool isTeam)
        {
            // Only the managers built for team folders, or only the others, are asked to sync; the
            // filtered list is a snapshot.
            var syncFolderManagers = m_SyncFolderManagers.Where(sf => sf.IsTeam == isTeam).ToList();

            syncFolderManagers.ForEach(sf => sf.DoSync());
        }

        /// <summary>
        /// Resume queues a start through Helper.RetryAction with arguments 3 and 5000, and suspend
        /// queues a stop. Everything is caught and logged, since an exception escaping an async
        /// void handler cannot be caught by its caller.
        /// </summary>
        private async void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            logger.DebugFormat("Powermode changed: {0}", e.Mode.ToString());
            try
            {
                switch (e.Mode)
                {
                    case PowerModes.Resume:
                        await Helper.RetryAction(() => Start(), 3, 5000, Name: "Syncmanager start");
                        break;
                    case PowerModes.Suspend:
                        this.Stop();
                        break;
                    default:
                        break;
                }
            }
            catch (Exception exception)
            {
                logger.Error(exception);
            }

        }

        private async void OnNetworkConnectionUp(EmptyMessage message)
        {
            // Same start request and retry arguments as a power resume.
            await Helper.RetryAction(() => Start(), 3, 5000, Name: "Syncmanager start");
        }

        private void OnNetworkConnectionDown(EmptyMessage message)
        {
            try
            {
                Stop();
            }
            catch (Exception exception)
            {
                logger.Error(exception);
            }
        }

        /// <summary>
        /// After a sync that ended without an exception, and only while an identity token exists,
        /// reapplies the current upload and download limits so changed settings take effect between
        /// syncs. Any failure is swallowed and the previous limits stay.
        /// </summary>
        private void OnSyncEnded(SyncEndedMessage message)
        {
            if (message.Exception == null)
            {
                try
                {
                    using (var tx = new TransactionScope())
                    {
                        var identityToken = Task.Run(() => m_IdentityService.GetIdentityTokenAsync(default(System.Threading.CancellationToken))).Result;
                        //If we are logged in
                        if (identityToken != null)
                        {
                            UploadThrottling.Instance.MaxTransferSpeed = GetUploadLimit();
                            DownloadThrottling.Instance.MaxTransferSpeed = GetDownloadLimit();
                        }
                        tx.Complete();
                    }
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// On the same drive root the folder is moved in one step. Otherwise every file is copied
        /// to the matching place under newDirectoryPath and the old folder is deleted, with a
        /// failed delete wrapped in UnSuccessfulSyncFolderDeleteInMoveSyncFolderOperationException
        /// for MoveSyncFolder to rethrow later.
        /// </summary>
        private void MoveOrCopySyncFolder(ISyncFolder syncFolder, string newDirectoryPath)
        {
            //ATTENTION; If new destination path is reletive path, this will choose relative path to process executing path.
            //Always add trail './' when calling this method.

            //Something is seriusly wrong if this is true.
            if (!newDirectoryPath.IsNormalized())
            {
                throw new UnallowedSyncFolderLocationException("New destination path is containing unnormalized characters.");
            }
            var oldD = new DirectoryInfo(syncFolder.LocalPath);
            var newD = new DirectoryInfo(newDirectoryPath);

            //Same drive use Move command. Move is instant. Good for very large folders.
            if (oldD.Root.Name.Equals(newD.Root.Name))
            {
                Directory.Move(syncFolder.LocalPath, newDirectoryPath);
                return;
            }

            //Copy old folder+fildes to new location.
            foreach (var file in Directory.GetFiles(syncFolder.LocalPath, "*.*", SearchOption.AllDirectories))
            {
                // Maps the file's path to the destination: C:\Sync\Home\a\b.txt with old path
                // C:\Sync\Home and new path D:\X\Home gives D:\X\Home\a\b.txt.
                var dest = file.Replace(syncFolder.LocalPath, newDirectoryPath);
                var directoryPath = Path.GetDirectoryName(dest);

                //File copy does not auto tehrow for non existing directory.
                if (!Directory.Exists(directoryPath))
                {
                    // Directories are created only for files, so empty subfolders are not
                    // recreated at the destination.
                    Directory.CreateDirectory(directoryPath);
                }

                // Without the overwrite flag, File.Copy throws if the destination file already
                // exists, which ends the copy part way through.
                File.Copy(file, dest);
            }
            //Try delete old folder, if it fails, at least old sync handlers are stopped so no spawning antoher thread will fix this. 
            try
            {
                Directory.Delete(syncFolder.LocalPath, true);
            }
            catch (Exception e)
            {
                logger.Error(e);
                throw new UnSuccessfulSyncFolderDeleteInMoveSyncFolderOperationException(e.Message, e);
            }
        }

        /// <summary>
        /// Recreates the Explorer shortcut on every start, so a removed shortcut comes back. A
        /// missing local folder (new, or removed) is created empty and synced from scratch.
        /// </summary>
        private void ValidateOrRepairLocalFolder(ISyncFolder syncFolder)
        {
            if (!Directory.Exists(syncFolder.LocalPath))
            {
                // Metadata is dropped before the empty folder is created, so the manager starts
                // with neither history nor files.
                syncFolder.DeleteMetadataFiles();
                Directory.CreateDirectory(syncFolder.LocalPath);
            }

            if (syncFolder.IsTeam)
            {
                ApplicationHelper.CreateExplorerShortcut(syncFolder.LocalPath, BaseResources.ResourceHelper.Explorer_SyncFolderName_Team, BaseResources.ResourceHelper.Explorer_FavouriteName_Team, true);
            }

            else
            {
                ApplicationHelper.CreateExplorerShortcut(syncFolder.LocalPath, BaseResources.ResourceHelper.Explorer_SyncFolderName_Home, BaseResources.ResourceHelper.Explorer_FavouriteName_Home, false);
            }
        }

        #region Dispose

        /// <summary>
        /// Runs only when Dispose was not called, since Dispose suppresses finalization.
        /// </summary>
        ~SyncManager()
        {
            this.Cleanup();
        }

        /// <summary>
        /// Stops the managers, unhooks the static power event and disposes the fiber; every
        /// exception is swallowed, so neither Dispose nor the finalizer throws.
        /// </summary>
        private void Cleanup()
        {
            try
            {
                //Clean Up.
                StopImplementation();
                m_SyncFolderManagers.ForEach(f => f.Dispose());
                SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
                m_Fiber?.Dispose();
            }
            catch
            {

            }
        }

        private bool Disposed { [MethodImpl(MethodImplOptions.Synchronized)] get { return m_Disposed; } }

        /// <summary>
        /// Synchronized on this instance; the flag makes cleanup run at most once through Dispose.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Dispose()
        {
            if (!m_Disposed)
            {
                this.Cleanup();
                m_Disposed = true;
                GC.SuppressFinalize(this);
            }
        }
        #endregion

        /// <summary>
        /// Start or stop request posted to DoStateChangeChannel: true starts, false stops.
        /// </summary>
        class DoStateChangeMessage
        {
            public bool DoStart { get; internal set; }

            public DoStateChangeMessage(bool doStart)
            {
                this.DoStart = doStart;
            }
        }

    }
}
