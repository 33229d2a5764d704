/*
 * Runs the sync engine end to end against the web service from ServerFixture, then checks the
 * results both on disk and on the server. Each test stores a home folder, makes local or server
 * changes, and waits for the engine to settle before it reads files back through the wrapper's
 * services. Every message on six bus channels is recorded on one fiber into a shared list. Sync
 * and Until poll the start and end counters and the last-activity time, all kept under that list's
 * lock. Dispose marks the subscription paid again, so the next test in the collection starts with
 * it paid.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Castle.MicroKernel.Registration;
using Mellera.Api4.Wrapper.Configuration;
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Exceptions;
using Mellera.Api4.Wrapper.Services;
using Mellera.Api4.Wrapper.Services.Impl;
using Mellera.OverlayDatabase;
using Mellera.Sync.Common.Dao;
using Mellera.Sync.Common.Entities;
using Mellera.Sync.Common.Helpers;
using Mellera.Sync.Common.Ioc;
using Mellera.Sync.Common.Utils;
using Mellera.Sync.Enumerators;
using Mellera.Sync.Interfaces;
using Mellera.Sync.Messaging;
using Mellera.Sync.Messaging.Messages;
using Mellera.Sync.Tests.Api4Wrapper;
using Mellera.Sync.Tests.Common;
using Retlang.Fibers;
using Xunit;
using ApiStatusCode = Mellera.Api4.Wrapper.Exceptions.StatusCode;

namespace Mellera.Sync.Tests.Sync
{
    /// <summary>
    /// The sync engine as App joins it (SyncManager, OverlayManager, RemoteStore and the wrapper's services from
    /// the container, one MessageBus), signed in to the web service stand-in. The stand-in refuses every
    /// registration, so a test stands behind the licence as a successful registration would have left it: it
    /// stores the licence id and name and the home sync folder itself, and pays the subscription with the
    /// stand-in's test route. Mono's TransactionScope with TransactionScopeAsyncFlowOption throws on Dispose, so here
    /// each Start also publishes a failed SyncEndedMessage once its folders have started; no test counts on its absence.
    /// </summary>
    [Collection(SettingsDatabase.Name)]
    public sealed class SyncManagerTests : IClassFixture<ServerFixture>, IDisposable
    {
        /// <summary>
        /// The licence name that LinkHome stores; the conflict test expects it inside the
        /// conflicted copy's file name.
        /// </summary>
        private const string LicenseName = "Test PC";
        private readonly ServerFixture m_Server;
        /// <summary>
        /// A fresh temp directory for each test instance. It holds the home folder and any test
        /// folders, and Dispose deletes it.
        /// </summary>
        private readonly string m_Dir = Path.Combine(Path.GetTempPath(), "sync-" + Guid.NewGuid().ToString("N"));
        private readonly string m_Home;
        /// <summary>
        /// The server root of type Files, read once after sign-in. OnServer paths and PutOnServer
        /// parents start from it.
        /// </summary>
        private readonly RootFolder m_HomeRoot;
        private readonly ISyncManager m_SyncManager;
        /// <summary>
        /// Every bus subscription runs on this fiber, including the one in the upload-limit test.
        /// Tests read from other threads, so the shared fields below are locked.
        /// </summary>
        private readonly IFiber m_Fiber = new PoolFiber();
        /// <summary>
        /// This list is also the lock that guards m_Started, m_Ended and m_LastActivity.
        /// </summary>
        private readonly List<object> m_Messages = new List<object>();
        /// <summary>
        /// Counts of sync-started and sync-ended messages. Sync treats a run as finished only once
        /// m_Ended has caught up with m_Started.
        /// </summary>
        private int m_Started, m_Ended;
        /// <summary>
        /// The time of the latest start or end message. It begins at construction, so the 4 s rest
        /// in Sync is measured from then when no message has come yet.
        /// </summary>
        private DateTime m_LastActivity = DateTime.Now;

        public SyncManagerTests(ServerFixture server)
        {
            m_Server = server;
            m_Home = Path.Combine(m_Dir, "Home");
            // Reset comes before UpdateDatabase, so each test starts from an empty, migrated
            // settings database.
            SettingsDatabase.Reset();
            DatabaseHelper.UpdateDatabase();
            // IRemoteStore is transient, so each resolve builds a new one; the rest keep the
            // container's default singleton lifestyle. IDataManager is a fixed instance opened on
            // the overlay database file.
            Container.Instance.Register(
                Component.For<ISyncManager>().ImplementedBy<SyncManager>(),
                Component.For<IOverlayManager>().ImplementedBy<OverlayManager>(),
                Component.For<IRemoteStore>().ImplementedBy<RemoteStore>().LifeStyle.Transient,
                Component.For<IDataManager>().Instance(new DataManager(OverlayDatabase)),
                Component.For<IClient>().Instance(new TestClient(server.BaseUri)),
                Component.For<ITokenStore>().ImplementedBy<DbTokenStore>(),
                Component.For<IIdentityService>().ImplementedBy<IdentityService>(),
                Component.For<ServiceOptions>().Instance(new ServiceOptions
                {
                    BaseUri = server.BaseUri,
                    UserAgent = new UserAgent { ProductName = "MelleraSync", Version = new Version(1, 0), OperatingSystem = "Test", Branding = "Mellera" }
                }),
                Component.For<IFilesService>().ImplementedBy<FilesService>(),
                Component.For<ISettingsService>().ImplementedBy<SettingsService>(),
                Component.For<IUploadService>().ImplementedBy<UploadService>(),
                Component.For<IDownloadService>().ImplementedBy<DownloadService>(),
                Component.For<IInternalClientService>().ImplementedBy<InternalClientService>(),
                Component.For<ISyncClientsService>().ImplementedBy<SyncClientsService>(),
                Component.For<IMessageBus>().ImplementedBy<MessageBus>());
            // Signs in before any settings or file call; every wrapper call below runs as this
            // user.
            Container.Resolve<IIdentityService>().AuthenticateAsync(ServerFixture.User, ServerFixture.Password).Wait();
            // Start needs a paid subscription. The expired-subscription test turns this off, and
            // Dispose turns it back on.
            SetPaid(true);
            // Single throws unless exactly one root of type Files exists.
            m_HomeRoot = Container.Resolve<ISettingsService>().GetRootFoldersAsync().Result.Single(r => r.RootFolderType == RootFolderType.Files);

            var bus = Container.Resolve<IMessageBus>();
            // All six channels feed Record; these subscriptions exist before the overlay and sync
            // managers start.
            bus.OnSyncStarted.Subscribe(m_Fiber, Record);
            bus.OnSyncEnded.Subscribe(m_Fiber, Record);
            bus.OnStatusChanged.Subscribe(m_Fiber, Record);
            bus.OnProgressChanged.Subscribe(m_Fiber, Record);
            bus.OnSyncTransferEvent.Subscribe(m_Fiber, Record);
            bus.OnDeleteOverlays.Subscribe(m_Fiber, Record);
            m_Fiber.Start();
            // App starts the overlay manager, then the main window initializes and starts the sync manager.
            Container.Resolve<IOverlayManager>().Start();
            // The single manager that every helper and test uses.
            m_SyncManager = Container.Resolve<ISyncManager>();
            m_SyncManager.Initialize();
        }

        [Fact]
        public void LocalChangesReachTheServerAndArePublished()
        {
            // LinkHome writes each file with its own path as content, so the server copy of
            // up/a.txt reads "up/a.txt".
            StartHome("up/a.txt", "up/b.txt", "up/c.txt");
            Assert.Equal("up/a.txt", Content(OnServer("up/a.txt")));
            // Takes the last ended message with UpdateClients set. Its ChangedDirectories must
            // include the server id of the newly created "up" folder.
            var ended = Messages<SyncEndedMessage>().Last(m => m.UpdateClients);
            Assert.Null(ended.Exception);
            Assert.Contains(OnServer("up").Id, ended.ChangedDirectories);

            // An edit, a rename and a delete made together, so one sync must carry all three.
            Sync(() =>
            {
                File.WriteAllText(Local("up/a.txt"), "edited");
                File.Move(Local("up/b.txt"), Local("up/b2.txt"));
                File.Delete(Local("up/c.txt"));
            });

            Assert.Equal("edited", Content(OnServer("up/a.txt")));
            // The renamed file keeps the content LinkHome gave b.txt.
            Assert.Equal("up/b.txt", Content(OnServer("up/b2.txt")));
            Assert.Null(OnServer("up/b.txt"));
            Assert.Null(OnServer("up/c.txt"));
            // Backslashes in published paths become slashes before they are compared with Local.
            var transfers = Messages<SyncTransferEventMessage>().Select(m => m.Type + " " + m.FullPath.Replace('\\', '/')).ToList();
            Assert.Contains("LocalCreate " + Local("up/a.txt"), transfers);
            Assert.Contains("LocalUpdate " + Local("up/a.txt"), transfers);
            Assert.Contains("LocalRename " + Local("up/b2.txt"), transfers);
            Assert.Contains("LocalDelete " + Local("up/c.txt"), transfers);
            Assert.Contains(Messages<SyncStateChangedMessage>(), m => m.NewState == SyncState.Uploading);
            // The last state change must be Ready once the uploads are done.
            Assert.Equal(SyncState.Ready, Messages<SyncStateChangedMessage>().Last().NewState);
            Assert.Contains(Messages<ProgressChangedMessage>(), m => m.Provider == Provider.Remote && m.TotalWork > 0);
        }

        [Fact]
        public void UploadsKeepToTheLimitAndAChangeDuringASyncIsSyncedAfterIt()
        {
            // 50 KB/s: the 100 KB file keeps the upload leg busy for two seconds.
            ApplicationHelper.SetUploadLimit(50);
            // slow.bin is written after LinkHome but before Start, so the first sync uploads it.
            LinkHome();
            File.WriteAllBytes(Local("slow.bin"), new byte[100000]);
            DateTime uploading = DateTime.MaxValue, ready = DateTime.MaxValue;
            // The first Uploading state writes late.txt while slow.bin is still going up. Only the
            // first Uploading and the first Ready are timed.
            Container.Resolve<IMessageBus>().OnStatusChanged.Subscribe(m_Fiber, m =>
            {
                if (m.NewState == SyncState.Uploading && uploading == DateTime.MaxValue)
                {
                    uploading = DateTime.Now;
                    File.WriteAllText(Local("late.txt"), "late");
                }
                else if (m.NewState == SyncState.Ready && ready == DateTime.MaxValue)
                {
                    ready = DateTime.Now;
                }
            });

            Sync(m_SyncManager.Start);

            // At least 1.5 s between those two states shows the limit held. The 60 s bound catches
            // a run that never ends.
            Assert.InRange((ready - uploading).TotalSeconds, 1.5, 60);
            // late.txt reaching the server shows that a change made during a run is synced later;
            // Sync's rest condition covers that later run.
            Assert.Equal("late", Content(OnServer("late.txt")));
        }

        [Fact]
        public void FilesAndFoldersCreatedOnTheServerArriveLocally()
        {
            // Links an empty home folder and lets its first sync settle before the server changes.
            StartHome();
            // PutOnServer creates "down" and "down/sub" on the server before uploading r.txt.
            Sync(() => PutOnServer("down/sub/r.txt", "remote"));

            Assert.Equal("remote", File.ReadAllText(Local("down/sub/r.txt")));
            Assert.Contains(Messages<SyncTransferEventMessage>(), m => m.Type == Messaging.Messages.TransferEventType.RemoteCreate && m.FullPath.Replace('\\', '/') == Local("down/sub/r.txt"));
            Assert.Contains(Messages<SyncEndedMessage>(), m => m.HasRemoteUpdates);
        }

        [Fact]
        public void AConflictKeepsTheLocalVersionAsAConflictedCopy()
        {
            // Both sides change k.txt between syncs, which gives the engine a conflict.
            StartHome("k.txt");
            Sync(() =>
            {
                PutOnServer("k.txt", "server version");
                File.WriteAllText(Local("k.txt"), "local version");
            });

            // The server version keeps the original name.
            Assert.Equal("server version", File.ReadAllText(Local("k.txt")));
            // The wildcard matches whatever follows the licence name in the copy's name, and
            // Single requires exactly one such copy.
            var copy = Assert.Single(Directory.GetFiles(m_Home, "k (conflicted copy by " + LicenseName + " *).txt"));
            Assert.Equal("local version", File.ReadAllText(copy));
            // The conflicted copy is uploaded under the same name.
            Assert.Equal("local version", Content(OnServer(Path.GetFileName(copy))));
        }

        [Fact]
        public void ExcludedFoldersAndBlackListedFilesStayOut()
        {
            StartHome("skip/s.txt", "keep.txt");
            // Its LocalReplicaId is the key for the exclude list in the DAO.
            var home = m_SyncManager.GetHomeSyncFolder();
            // Excluding "skip" removes the local folder once the sync has run.
            Sync(() => m_SyncManager.SetExcludeFolders(home, new[] { "skip" }));
            Assert.False(Directory.Exists(Local("skip")));

            Sync(() =>
            {
                // Each rule gets a case on each side: a new server file inside the excluded
                // folder, .tmp files created on the server and locally, and a plain local file
                // that must still go up.
                PutOnServer("skip/s2.txt", "excluded");
                PutOnServer("y.tmp", "black-listed");
                File.WriteAllText(Local("x.tmp"), "black-listed");
                File.WriteAllText(Local("keep2.txt"), "kept");
            });

            Assert.NotNull(OnServer("keep2.txt"));
            Assert.Null(OnServer("x.tmp"));
            Assert.False(Directory.Exists(Local("skip")));
            Assert.False(File.Exists(Local("y.tmp")));
            // The exclusion is persisted exactly as it was given.
            Assert.Equal(new[] { "skip" }, Container.Resolve<ISyncFolderDao>().GetExcludeFolders(home.LocalReplicaId));
        }

        [Fact]
        public void AFileOverTheMaximumUploadSizeIsAFailedSyncEvent()
        {
            var big = Local("big.bin");
            var grown = Local("grown.txt");
            // The limit comes from the server's policy before any sync.
            var limit = Container.Resolve<ISyncClientsService>().GetPolicyAsync().Result.MaxUploadFileSize;
            // grown.txt is first uploaded at its small size.
            StartHome("grown.txt");
            Sync(() =>
            {
                // Sparse: only the size counts.
                using (var file = File.Create(big))
                    file.SetLength(limit + 1);
                // OpenWrite keeps grown.txt's existing bytes, and SetLength extends the file past
                // the limit.
                using (var file = File.OpenWrite(grown))
                    file.SetLength(limit + 1);
            });

            Assert.Null(OnServer("big.bin"));
            // The server still holds the first small version, so the oversized update was not
            // uploaded.
            Assert.Equal("grown.txt", Content(OnServer("grown.txt")));
            // Both refusals are stored as sync events, and the new file's event carries the home
            // root's id.
            var failed = Container.Resolve<ISyncEventDao>().GetAll().Result;
            Assert.Contains(failed, e => e.FullPath == big && e.Type == SyncEventType.UploadFailedFileSize && e.RootFolderId == m_HomeRoot.Id);
            Assert.Contains(failed, e => e.FullPath == grown && e.Type == SyncEventType.UploadFailedFileSize);
        }

        [Fact]
        public void TheOverlayDatabaseGetsTheStatusesOfTheSync()
        {
            StartHome("o.txt", "x.tmp");
            // OverlayManager writes a batch a second after it began; SHChangeNotify (shell32) does not exist here, so
            // the shell is not told to redraw: only the database is checked.
            Thread.Sleep(1500);
            // A second DataManager on the same file, separate from the container's instance,
            // opened and closed around these queries.
            var overlays = new DataManager(OverlayDatabase);
            overlays.Open();
            try
            {
                // A synced file is in the normal set and no longer in the added set.
                Assert.True(overlays.IsMember(Local("o.txt"), (int)OverlayStatus.Nornal));
                Assert.False(overlays.IsMember(Local("o.txt"), (int)OverlayStatus.Added));
                Assert.True(overlays.IsMember(Local("x.tmp"), (int)OverlayStatus.Ignored));
            }
            finally
            {
                overlays.Close();
            }
        }

        [Fact]
        public void WithAnExpiredSubscriptionStartSyncsNothing()
        {
            // The licence and folder are stored while the subscription is still paid; it is marked
            // unpaid before Start.
            LinkHome("e.txt");
            SetPaid(false);

            m_SyncManager.Start();

            // Exactly one ended message with AccountHasExpired is expected. No start message has
            // arrived 4 s later, so no sync ran.
            Until(() => Messages<SyncEndedMessage>().Any());
            Assert.Equal(Mellera.Sync.Exceptions.StatusCode.AccountHasExpired, Assert.Single(Messages<SyncEndedMessage>()).Exception.StatusCode);
            Thread.Sleep(4000);
            lock (m_Messages) Assert.Equal(0, m_Started);
            Assert.Null(OnServer("e.txt"));
        }

        [Fact]
        public void TheNetworkGoingDownStopsTheSyncAndComingUpStartsIt()
        {
            StartHome();
            var bus = Container.Resolve<IMessageBus>();
            // Publishes the down message directly, as a network watcher would; the 1 s sleep gives
            // the manager time to handle it.
            bus.OnNetworkConnectionDown.Publish(new EmptyMessage());
            Thread.Sleep(1000);
            File.WriteAllText(Local("n.txt"), "offline");
            // A sync asked for while the network is down must not upload n.txt within 5 s.
            m_SyncManager.DoSync();
            Thread.Sleep(5000);
            Assert.Null(OnServer("n.txt"));

            // Sync counts only a start that comes after the up message, so it waits for the upload
            // of n.txt.
            Sync(() => bus.OnNetworkConnectionUp.Publish(new EmptyMessage()));

            Assert.Equal("offline", Content(OnServer("n.txt")));
        }

        [Fact]
        public void AnUnreachableServerEndsTheStartInAConnectionError()
        {
            LinkHome();
            // Changes the address on the registered options object to a loopback port where
            // nothing is expected to listen.
            Container.Resolve<ServiceOptions>().BaseUri = new Uri("http://127.0.0.1:1/");

            m_SyncManager.Start();

            Until(() => Messages<SyncEndedMessage>().Any());
            Assert.Equal(Mellera.Sync.Exceptions.StatusCode.ConnectionError, Assert.Single(Messages<SyncEndedMessage>()).Exception.StatusCode);
        }

        [Fact]
        public void AStartThatFailsPartWayKeepsNoManagerSoTheNextStartSyncs()
        {
            LinkHome("p.txt");
            // The team folder, stored after the home folder, cannot be made while its parent is a file.
            var blocker = Path.Combine(m_Dir, "blocker");
            File.WriteAllText(blocker, "");
            // Random ids; true marks this record as the team folder, where LinkHome passes false
            // for home.
            Container.Resolve<ISyncFolderDao>().Save(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Path.Combine(blocker, "Team"), true);

            m_SyncManager.Start();
            // Waits for the failed Start to end, then removes the blocking file. p.txt reaching
            // the server proves the second Start really ran.
            Until(() => Messages<SyncEndedMessage>().Any());
            File.Delete(blocker);
            m_SyncManager.Start();

            Until(() => OnServer("p.txt") != null);
        }

        [Fact]
        public void ACorruptMetadataFileIsDroppedAndTheSyncRunsAgain()
        {
            StartHome("c1.txt");
            var home = m_SyncManager.GetHomeSyncFolder();
            // A replica's metadata lives in the local app data directory as "<replica id>.md";
            // plain text here makes it unreadable.
            File.WriteAllText(Path.Combine(ApplicationHelper.GetLocalAppDataDirectory(), home.LocalReplicaId + ".md"), "corrupt");

            Sync(() => File.WriteAllText(Local("c2.txt"), "after"));

            Assert.Equal("after", Content(OnServer("c2.txt")));
        }

        [Fact]
        public void CreateSyncFoldersEndsInOutOfSyncLicenseAndSavesNoFolder()
        {
            // Runs on the UI-like context; the refused registration surfaces as ApiException,
            // unwrapped by OnUiThread.
            var e = Assert.Throws<ApiException>(() => OnUiThread(() => m_SyncManager.CreateSyncFolders(m_Dir, LicenseName, true)));

            Assert.Equal(ApiStatusCode.OutOfSyncLicense, e.StatusCode);
            // After the failure, neither folder nor licence id is kept.
            Assert.Null(m_SyncManager.GetHomeSyncFolder());
            Assert.Null(m_SyncManager.GetTeamSyncFolder());
            Assert.Equal(Guid.Empty, ApplicationHelper.GetLicenseId());
        }

        [Fact]
        public void MoveSyncFolderKeepsSyncingInTheNewPlace()
        {
            StartHome("m.txt");
            var home = m_SyncManager.GetHomeSyncFolder();
            var target = Path.Combine(m_Dir, "moved");
            Directory.CreateDirectory(target);

            Sync(() => m_SyncManager.MoveSyncFolder(home, target));

            var moved = m_SyncManager.GetHomeSyncFolder();
            // The folder moves under target with the configured on-disk name and keeps its replica
            // id.
            Assert.Equal(Path.Combine(target, ConfigurationHelper.HomeSyncFolderNameOnDisk), moved.LocalPath);
            Assert.Equal(home.LocalReplicaId, moved.LocalReplicaId);
            Assert.False(Directory.Exists(m_Home));
            Assert.Equal("m.txt", File.ReadAllText(Path.Combine(moved.LocalPath, "m.txt")));
            // Overlays keyed by the old replica id are dropped.
            Assert.Contains(Messages<DeleteOverlaysMessage>(), m => m.AppId == home.LocalReplicaId.ToString());

            Sync(() => File.WriteAllText(Path.Combine(moved.LocalPath, "m2.txt"), "moved"));
            Assert.Equal("moved", Content(OnServer("m2.txt")));
            // Exactly one m.txt on the server, so the move uploaded no second copy.
            Assert.Single(Container.Resolve<IInternalClientService>().GetFileListAsync(m_HomeRoot.Id).Result.Files, f => f.Name == "m.txt");
        }

        [Fact]
        public void UnlinkAsyncClearsTheLocalState()
        {
            StartHome("u.txt");
            var home = m_SyncManager.GetHomeSyncFolder();
            // The stand-in registered no client, so there is none to delete on the server.
            ApplicationHelper.SetLicenseId(Guid.Empty);

            // Unlink must clear the folder record, licence name, stored token, sync events and
            // metadata file.
            OnUiThread(m_SyncManager.UnlinkAsync);

            Assert.Null(m_SyncManager.GetHomeSyncFolder());
            Assert.Null(ApplicationHelper.GetLicenseName());
            Assert.Null(Container.Resolve<ITokenStore>().GetAsync().Result);
            Assert.Empty(Container.Resolve<ISyncEventDao>().GetAll().Result);
            Assert.False(File.Exists(Path.Combine(ApplicationHelper.GetLocalAppDataDirectory(), home.LocalReplicaId + ".md")));
            // Overlay deletion comes through the bus, so it is polled for instead of checked once.
            Until(() => Messages<DeleteOverlaysMessage>().Any(m => m.AppId == home.LocalReplicaId.ToString()));
        }

        public void Dispose()
        {
            // Disposes the container first, so the engine stops before the fiber and the files go.
            // A failed directory delete leaves the temp folder behind instead of failing the test.
            Container.Dispose();
            m_Fiber.Dispose();
            SetPaid(true);
            try
            {
                Directory.Delete(m_Dir, true);
            }
            catch (IOException)
            {
            }
        }

        private static string OverlayDatabase => Path.Combine(ApplicationHelper.GetLocalAppDataDirectory(), "overlay.db");

        private string Local(string relativePath) => Path.Combine(m_Home, relativePath);

        /// <summary>
        /// LinkHome followed by a full first sync.
        /// </summary>
        private void StartHome(params string[] files)
        {
            LinkHome(files);
            Sync(m_SyncManager.Start);
        }

        /// <summary>Stores the home folder and the licence and writes the files, each holding its own name.</summary>
        private void LinkHome(params string[] files)
        {
            // A new licence id on each call; the folder record gets random ids and the home root's
            // server id.
            ApplicationHelper.SetLicenseId(Guid.NewGuid());
            ApplicationHelper.SetLicenseName(LicenseName);
            Container.Resolve<ISyncFolderDao>().Save(Guid.NewGuid(), Guid.NewGuid(), m_HomeRoot.Id, m_Home, false);
            Directory.CreateDirectory(m_Home);
            foreach (var file in files)
            {
                // Creates parent folders for nested paths such as up/a.txt.
                Directory.CreateDirectory(Path.GetDirectoryName(Local(file)));
                File.WriteAllText(Local(file), file);
            }
        }

        /// <summary>
        /// Makes the change, asks for a sync and waits until a sync began after that and the engine has rested
        /// longer than its 3 s delay (a download makes the folder watcher ask for one more).
        /// </summary>
        private void Sync(Action change)
        {
            int started;
            // Reads the start count before the change, so only a sync that begins afterwards ends
            // the wait. For example, with started at 2, the engine publishes a third start and
            // then a third end; the wait returns once 4 s pass with no further start or end.
            lock (m_Messages) started = m_Started;
            change();
            m_SyncManager.DoSync();
            Until(() =>
            {
                lock (m_Messages) return m_Started > started && m_Ended >= m_Started && DateTime.Now - m_LastActivity > TimeSpan.FromSeconds(4);
            });
        }

        /// <summary>
        /// Runs an async call as the wizard and the settings window run it, on a thread whose continuations come
        /// back to it: the TransactionScope inside spans the awaits.
        /// </summary>
        private static void OnUiThread(Func<Task> call)
        {
            var previous = SynchronizationContext.Current;
            var context = new UiContext();
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                // Continuations posted to UiContext run on this thread in order until the task
                // completes.
                var task = call();
                // CompleteAdding runs on the default scheduler, outside the queue, so the draining
                // loop below can end.
                task.ContinueWith(_ => context.Queue.CompleteAdding(), TaskScheduler.Default);
                foreach (var continuation in context.Queue.GetConsumingEnumerable())
                    continuation();
                // GetResult rethrows the task's own exception instead of an AggregateException,
                // which Assert.Throws depends on.
                task.GetAwaiter().GetResult();
            }
            finally
            {
                // Restores the previous context even when the call throws.
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        private sealed class UiContext : SynchronizationContext
        {
            public readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();

            /// <summary>
            /// Only Post is overridden; Send keeps the base behaviour.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) => Queue.Add(() => d(state));
        }

        private static void Until(Func<bool> condition)
        {
            // Polls every 100 ms for up to two minutes and fails with "Timed out" at the deadline.
            var end = DateTime.Now.AddMinutes(2);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "Timed out");
                Thread.Sleep(100);
            }
        }

        private void Record(object message)
        {
            lock (m_Messages)
            {
                m_Messages.Add(message);
                // Sync-started messages arrive as EmptyMessage. Both they and SyncEndedMessage
                // move the last-activity time; status, progress, transfer and overlay messages are
                // only stored.
                if (message is EmptyMessage)
                {
                    m_Started++;
                    m_LastActivity = DateTime.Now;
                }
                else if (message is SyncEndedMessage)
                {
                    m_Ended++;
                    m_LastActivity = DateTime.Now;
                }
            }
        }

        private T[] Messages<T>()
        {
            // Takes a snapshot under the lock, so callers can enumerate it while the fiber keeps
            // adding.
            lock (m_Messages) return m_Messages.OfType<T>().ToArray();
        }

        private void SetPaid(bool paid)
        {
            using (var http = new HttpClient())
            {
                // Posts to a test-only route on the server. A non-success status throws, failing
                // the constructor or Dispose.
                http.PostAsync(new Uri(m_Server.BaseUri, "stub/subscription?paid=" + paid), null).Result.EnsureSuccessStatusCode();
            }
        }

        private SGPathFile OnServer(string relativePath)
        {
            try
            {
                // Looks the path up under the home root's server path. FileNotFound becomes null;
                // any other error still throws.
                return Container.Resolve<IFilesService>().GetFileAsync(m_HomeRoot.Path + "/" + relativePath).Result;
            }
            catch (AggregateException e) when ((e.InnerException as ApiException)?.StatusCode == ApiStatusCode.FileNotFound)
            {
                return null;
            }
        }

        private static string Content(SGFile file)
        {
            // Downloads by id and reads the whole stream as UTF-8 text.
            using (var reader = new StreamReader(Container.Resolve<IDownloadService>().GetFileAsync(file.Id).Result))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>Uploads a file through the wrapper as another computer would, creating its folders.</summary>
        private void PutOnServer(string relativePath, string content)
        {
            // Walks the folder parts, reusing a server folder if it exists or creating it. For
            // "down/sub/r.txt" it resolves "down", then "down/sub", and that last id becomes the
            // parent of r.txt.
            var parent = m_HomeRoot.Id;
            var parts = relativePath.Split('/');
            for (var i = 0; i < parts.Length - 1; i++)
            {
                parent = (OnServer(string.Join("/", parts.Take(i + 1))) ?? Container.Resolve<IFilesService>()
                    .CreateFolderAsync(new FolderMetadata { ParentId = parent, Name = parts[i], Attributes = 16 }).Result).Id;
            }
            var data = Encoding.UTF8.GetBytes(content);
            var now = DateTime.Now;
            // Uploads the content as UTF-8 bytes, with all three timestamps set to one moment.
            Container.Resolve<IUploadService>().MultipartUploadAsync(new MemoryStream(data), new FileMetadata
            {
                FileName = parts.Last(), ParentId = parent, FileSize = data.Length, Created = now, Modified = now, Accessed = now
            }).Wait();
        }

        /// <summary>
        /// The client identity the identity service signs in with; Address is the server's base
        /// URI.
        /// </summary>
        private sealed class TestClient : IClient
        {
            public TestClient(Uri address)
            {
                Address = address;
            }

            public Uri Address { get; }
            public string Id => "winsync";
            public string Secret => "secret";
            public string Scope => "api4 openid api4.settings offline_access";
        }
    }
}
