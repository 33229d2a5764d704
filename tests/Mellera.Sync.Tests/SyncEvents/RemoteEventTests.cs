using System;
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
using Mellera.Sync.Common.Dao;
using Mellera.Sync.Common.Helpers;
using Mellera.Sync.Common.Ioc;
using Mellera.Sync.Common.Utils;
using Mellera.Sync.Interfaces;
using Mellera.Sync.Messaging;
using Mellera.Sync.Messaging.Messages;
using Mellera.Sync.Tests.Api4Wrapper;
using Mellera.Sync.Tests.Common;
using Mellera.Sync.Utilities;
using Microsoft.AspNet.SignalR.Client;
using Retlang.Fibers;
using Xunit;

namespace Mellera.Sync.Tests.SyncEvents
{
    /// <summary>
    /// One instance of the program's engine as App joins it (SyncManager, RemoteEventWatcher, and SyncWatcher
    /// registered before the wrapper's InternalClientService), syncing the home folder with the web service
    /// stand-in; and, as another computer of the same account, the test itself, which uploads through the wrapper
    /// and talks to the stand-in's hub through its own SignalR client. The stand-in refuses every registration, so
    /// the test stores the licence and the home folder itself, as a successful registration would have left them.
    /// </summary>
    [Collection(SettingsDatabase.Name)]
    public sealed class RemoteEventTests : IClassFixture<ServerFixture>, IDisposable
    {
        private readonly string m_Dir = Path.Combine(Path.GetTempPath(), "events-" + Guid.NewGuid().ToString("N"));
        private readonly Guid m_LicenseId = Guid.NewGuid();
        private readonly RootFolder m_HomeRoot, m_TeamRoot;
        private readonly SyncInfo m_Info;
        private readonly User m_Me;
        private readonly IFiber m_Fiber = new PoolFiber();
        private readonly HubConnection m_Other;
        private readonly IHubProxy m_OtherHub;
        private readonly List<Announcement> m_Announced = new List<Announcement>();
        private int m_Started, m_Ended, m_Unlinked;
        private DateTime m_LastActivity = DateTime.Now;

        public RemoteEventTests(ServerFixture server)
        {
            SettingsDatabase.Reset();
            DatabaseHelper.UpdateDatabase();
            Container.Instance.Register(
                Component.For<ISyncManager>().ImplementedBy<SyncManager>(),
                Component.For<IRemoteStore>().ImplementedBy<RemoteStore>().LifeStyle.Transient,
                Component.For<IRemoteEventWatcher>().ImplementedBy<RemoteEventWatcher>(),
                Component.For<IClient>().Instance(new TestClient { Address = server.BaseUri }),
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
                Component.For<IInternalClientService, ISyncWatcher>().ImplementedBy<SyncWatcher>(),
                Component.For<IInternalClientService>().ImplementedBy<InternalClientService>(),
                Component.For<ISyncClientsService>().ImplementedBy<SyncClientsService>(),
                Component.For<IUsersService>().ImplementedBy<UsersService>(),
                Component.For<IMessageBus>().ImplementedBy<MessageBus>());
            Container.Resolve<IIdentityService>().AuthenticateAsync(ServerFixture.User, ServerFixture.Password).Wait();
            using (var http = new HttpClient())
                http.PostAsync(new Uri(server.BaseUri, "stub/subscription?paid=true"), null).Result.EnsureSuccessStatusCode();
            var roots = Container.Resolve<ISettingsService>().GetRootFoldersAsync().Result;
            m_HomeRoot = roots.Single(r => r.RootFolderType == RootFolderType.Files);
            m_TeamRoot = roots.Single(r => r.RootFolderType == RootFolderType.Common);
            m_Info = Container.Resolve<ISyncClientsService>().GetInfoAsync().Result;
            m_Me = Container.Resolve<IUsersService>().GetMeAsync().Result;

            var bus = Container.Resolve<IMessageBus>();
            bus.OnSyncStarted.Subscribe(m_Fiber, _ => Count(ref m_Started));
            bus.OnSyncEnded.Subscribe(m_Fiber, _ => Count(ref m_Ended));
            bus.OnUnlink.Subscribe(m_Fiber, _ => Count(ref m_Unlinked));
            m_Fiber.Start();
            // App.StartWatchers.
            Container.Resolve<IRemoteEventWatcher>().Start();

            // The other computer listens to the space at the address the program builds from the notification URL.
            m_Other = new HubConnection(m_Info.SyncNotificationUrl.TrimEnd('/') + "2");
            m_OtherHub = m_Other.CreateHubProxy("SyncEventHub");
            m_OtherHub.On<Announcement>("OnDirectoryChanged", a => { lock (m_Announced) m_Announced.Add(a); });
            m_Other.Start().Wait();
            m_OtherHub.Invoke("Subscribe", m_Info.SpaceId.ToString()).Wait();

            // This computer: licence, home folder with a file of its own; then the main window's Initialize and Start.
            ApplicationHelper.SetLicenseId(m_LicenseId);
            ApplicationHelper.SetLicenseName("Test PC");
            Container.Resolve<ISyncFolderDao>().Save(Guid.NewGuid(), Guid.NewGuid(), m_HomeRoot.Id, Local(""), false);
            Directory.CreateDirectory(Local(""));
            File.WriteAllText(Local("mine.txt"), "mine");
            var syncManager = Container.Resolve<ISyncManager>();
            syncManager.Initialize();
            syncManager.Start();

            // After its first clean sync the watcher connects, subscribes and announces its upload.
            Until(() => Announced().Any());
            Rest();
        }

        [Fact]
        public void AFileAnotherComputerAnnouncesArrivesWithoutAManualSync()
        {
            var own = Announced().First();
            Assert.Equal(m_Me.Id, own.UserId);
            Assert.Equal("HOME", own.Root);
            Assert.Contains(m_HomeRoot.Id, own.Folders);

            var folder = PutOnServer(m_HomeRoot.Id, "theirs", "t.txt", "from the other computer");
            Announce("HOME", folder);

            var arrived = Path.Combine(Local("theirs"), "t.txt");
            Until(() => File.Exists(arrived));
            Assert.Equal("from the other computer", File.ReadAllText(arrived));
            // A sync that only downloads announces nothing, and the hub sends no computer its own announcement.
            Rest();
            Assert.Single(Announced());
        }

        [Fact]
        public void AChangeAnnouncedOutsideTheSyncedRootsStartsNoSync()
        {
            // This computer syncs no team folder; the change lies in the team root's tree.
            var folder = PutOnServer(m_TeamRoot.Id, "team", "x.txt", "team file");
            int started = m_Started;

            Announce("HOME", folder);
            Announce("COMMON", folder);

            Thread.Sleep(6000);
            Assert.Equal(started, m_Started);
        }

        [Fact]
        public async Task DeletingThisComputersSyncClientUnlinksIt()
        {
            var clients = Container.Resolve<ISyncClientsService>();

            // The stand-in registered neither client (no licence), so it answers 404 after telling the space.
            await Assert.ThrowsAsync<ApiException>(() => clients.DeleteClientAsync(Guid.NewGuid()));
            var own = await Assert.ThrowsAsync<ApiException>(() => clients.DeleteClientAsync(m_LicenseId));

            Assert.Equal(StatusCode.InvalidSyncLicense, own.StatusCode);
            // The notices arrive in order: only the one for this computer's licence id unlinks it.
            Until(() => m_Unlinked > 0);
            Thread.Sleep(500);
            Assert.Equal(1, m_Unlinked);
        }

        public void Dispose()
        {
            m_Other.Dispose();
            Container.Dispose();
            m_Fiber.Dispose();
            try
            {
                Directory.Delete(m_Dir, true);
            }
            catch (IOException)
            {
            }
        }

        private string Local(string relativePath) => Path.Combine(m_Dir, "Home", relativePath);

        private void Count(ref int counter)
        {
            Interlocked.Increment(ref counter);
            m_LastActivity = DateTime.Now;
        }

        private Announcement[] Announced()
        {
            lock (m_Announced) return m_Announced.ToArray();
        }

        private void Announce(string root, Guid folder) =>
            m_OtherHub.Invoke("DirectoryChanged", m_Info.SpaceId.ToString(), Guid.NewGuid().ToString(), m_Me.Id.ToString(), new[] { folder.ToString() }, root).Wait();

        /// <summary>Waits until every sync that began has ended and the engine has rested longer than its 3 s delay.</summary>
        private void Rest() => Until(() => m_Ended >= m_Started && DateTime.Now - m_LastActivity > TimeSpan.FromSeconds(4));

        private static void Until(Func<bool> condition)
        {
            var end = DateTime.Now.AddMinutes(2);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "Timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>Creates a folder under the parent and uploads a file into it through the wrapper; gives the folder's id.</summary>
        private static Guid PutOnServer(Guid parent, string folderName, string fileName, string content)
        {
            var folder = Container.Resolve<IFilesService>().CreateFolderAsync(new FolderMetadata { ParentId = parent, Name = folderName, Attributes = 16 }).Result;
            var data = Encoding.UTF8.GetBytes(content);
            var now = DateTime.Now;
            Container.Resolve<IUploadService>().MultipartUploadAsync(new MemoryStream(data), new FileMetadata
            {
                FileName = fileName, ParentId = folder.Id, FileSize = data.Length, Created = now, Modified = now, Accessed = now
            }).Wait();
            return folder.Id;
        }

        /// <summary>OnDirectoryChanged as the hub sends it.</summary>
        private sealed class Announcement
        {
            public Guid UserId { get; set; }
            public Guid[] Folders { get; set; }
            public string Root { get; set; }
        }

        private sealed class TestClient : IClient
        {
            public Uri Address { get; set; }
            public string Id => "winsync";
            public string Secret => "secret";
            public string Scope => "api4 openid api4.settings offline_access";
        }
    }
}
