/*
 * Checks the DAO layer against a settings database rebuilt before every fact. It covers sync
 * folders and their excluded-folder lists, mapping a file path to the sync folder that holds it,
 * the sync and transfer event logs with their ordering and row caps, and app settings inside
 * System.Transactions scopes. Event and Transfer are minimal item implementations handed to the
 * event DAOs. The trimming facts fill tables through raw SQL with the SettingsDatabase helpers,
 * then save one more row through the DAO.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using Mellera.Sync.Common.Dao;
using Mellera.Sync.Common.Dao.Impl;
using Mellera.Sync.Common.Entities;
using Mellera.Sync.Common.Extensions;
using Mellera.Sync.Common.Helpers;
using Mellera.Sync.Common.Ioc;
using Xunit;
using static Mellera.Sync.Tests.Common.SettingsDatabase;

namespace Mellera.Sync.Tests.Common
{
    [Collection(SettingsDatabase.Name)]
    public class DaoTests
    {
        public DaoTests()
        {
            Reset();
            DatabaseHelper.UpdateDatabase();
        }

        class Event : ISyncEventItem
        {
            /// <summary>
            /// Every field but Id is set here; the DAO fills Id when rows are read back.
            /// </summary>
            public Event(string path, DateTime time, SyncEventType type, Guid root) { FullPath = path; Time = time; Type = type; RootFolderId = root; }
            public int Id { get; set; }
            public string FullPath { get; set; }
            public DateTime Time { get; set; }
            public SyncEventType Type { get; set; }
            public Guid RootFolderId { get; set; }
        }

        class Transfer : ITransferEventItem
        {
            public int Id { get; set; }
            public string FullPath { get; set; }
            public DateTime Time { get; set; }
            public TransferEventType Type { get; set; }
        }

        [Fact]
        public void SyncFoldersUpdateOnlyPathAndRootAndKeepTheirExcludedFolders()
        {
            var dao = Container.Resolve<ISyncFolderDao>();
            Guid home = Guid.NewGuid(), team = Guid.NewGuid(), remote = Guid.NewGuid(), root = Guid.NewGuid();
            dao.Save(home, remote, Guid.Empty, "/sync/Mellera", false);
            dao.Save(team, Guid.NewGuid(), Guid.NewGuid(), "/sync/Mellera Common files", true);

            // This second Save for the same local id passes a new remote id and isTeam true, yet
            // the read-back keeps the first remote id and GetSyncHomeFolder still finds it; only
            // the root id and the path change.
            dao.Save(home, Guid.NewGuid(), root, "/moved/Mellera", true);
            var folder = dao.GetSyncHomeFolder();
            Assert.Equal(new object[] { home, remote, root, "/moved/Mellera" }, new object[] { folder.LocalReplicaId, folder.RemoteReplicaId, folder.RootFolderId, folder.LocalPath });
            Assert.Equal(team, dao.GetCommonHomeFolder().LocalReplicaId);

            dao.SetExcludeFolders(home, new[] { "a", "b" });
            dao.SetExcludeFolders(home, new[] { "c" });
            dao.SetExcludeFolders(team, new[] { "d" });
            // The folder object read earlier goes back to the DAO here, so it sees the latest
            // list. Each SetExcludeFolders call replaces the folder's list (a, b, then c gives c),
            // and team's entry stays separate.
            Assert.Equal(new[] { "c" }, folder.GetExcludeFolders(dao));

            dao.Delete();
            Assert.Empty(dao.GetAll());
            Assert.Empty(dao.GetExcludeFolders(team));
        }

        [Fact]
        public void AFileMapsToTheDeepestSyncFolderThatHoldsIt()
        {
            var dao = Container.Resolve<ISyncFolderDao>();
            dao.Save(Guid.NewGuid(), Guid.NewGuid(), Guid.Empty, "/sync/Mellera", false);
            var inner = dao.Save(Guid.NewGuid(), Guid.NewGuid(), Guid.Empty, "/sync/Mellera/Common", true);

            // The file lies under both folders, and the deeper, inner one wins.
            Assert.Equal(inner.LocalReplicaId, SyncFolderHelper.GetSyncFolderFromFilePath("/sync/Mellera/Common/a.txt").LocalReplicaId);
            // Only the outer folder holds b.txt, and that folder was saved with isTeam false.
            Assert.False(SyncFolderHelper.GetSyncFolderFromFilePath("/sync/Mellera/b.txt").IsTeam);
            Assert.Null(SyncFolderHelper.GetSyncFolderFromFilePath("/elsewhere/c.txt"));
            // Mellera2 shares a string prefix with a sync path but is a different folder, so
            // matching works on whole path segments.
            Assert.Null(SyncFolderHelper.GetSyncFolderFromFilePath("/sync/Mellera2/d.txt"));
            // The sync path appears inside this path but not at its start, so it does not match.
            Assert.Null(SyncFolderHelper.GetSyncFolderFromFilePath("/copy/sync/Mellera/e.txt"));
        }

        [Fact]
        public async Task SyncEventsAreNewestFirstOnePerPathAndDeletedByRoot()
        {
            ISyncEventDao dao = new SyncEventDao();
            Guid home = Guid.NewGuid(), team = Guid.NewGuid();
            var now = DateTime.Now;
            await dao.Save(new Event("/a", now.AddMinutes(-3), SyncEventType.UploadFailedPathTooLong, home));
            await dao.Save(new[] { new Event("/b", now.AddMinutes(-2), SyncEventType.DownloadFailedLocked, home), new Event("/c", now.AddMinutes(-1), SyncEventType.None, team) });
            await dao.Save(new Event("/a", now, SyncEventType.InvalidPath, home));

            var all = (await dao.GetAll()).ToList();
            // Newest first: /a (now), /c (-1 min), /b (-2 min). /a appears once because the later
            // save for the same path replaced the earlier one.
            Assert.Equal(new[] { "/a", "/c", "/b" }, all.Select(e => e.FullPath));
            // InvalidPath was saved and reads back as LocalProviderFaildToNormalize, and
            // DownloadFailedLocked as RemoteProviderLockedOnServer; the assertions hold only if
            // each pair compares equal.
            Assert.Equal(SyncEventType.LocalProviderFaildToNormalize, all[0].Type);
            Assert.Equal(SyncEventType.RemoteProviderLockedOnServer, all[2].Type);
            Assert.Equal(home, all[0].RootFolderId);
            Assert.Equal(DateTimeKind.Local, all[0].Time.Kind);
            // Times come back as local time and are compared only down to the second.
            Assert.Equal(now.ToString("yyyy-MM-dd HH:mm:ss"), all[0].Time.ToString("yyyy-MM-dd HH:mm:ss"));
            Assert.Equal(2, (await dao.GetAll(2)).Count());

            // Delete takes a root folder id and removes every event under that root, so only
            // team's /c remains.
            await dao.Delete(home);
            Assert.Equal(new[] { "/c" }, (await dao.GetAll()).Select(e => e.FullPath));

            await dao.DeleteAll();
            await dao.Save(new Event("/d", now, SyncEventType.None, home));
            // After DeleteAll the next row gets Id 1, so DeleteAll also restarts the numbering.
            Assert.Equal(1, (await dao.GetAll()).Single().Id);
        }

        [Fact]
        public async Task SyncEventsAreTrimmedToTheNewestThreeMillion()
        {
            // A recursive CTE inserts 3,000,000 filler rows, p1 to p3000000, all with the same old
            // time.
            Sql("WITH RECURSIVE n(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM n LIMIT 3000000) " +
                "INSERT INTO SyncEvent (LocalPath, Time, Type, RootFolderId) SELECT 'p' || x, '2020-01-01 00:00:00', 'None', 'r' FROM n");

            await ((ISyncEventDao)new SyncEventDao()).Save(new Event("/new", DateTime.Now, SyncEventType.None, Guid.Empty));

            // 3,000,000 filler rows plus one save make 3,000,001, and the count ends at 3,000,000,
            // so the save trimmed one row: p1, the first inserted.
            Assert.Equal(3000000L, Scalar("SELECT COUNT(*) FROM SyncEvent"));
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM SyncEvent WHERE LocalPath = 'p1'"));
        }

        [Fact]
        public async Task TransfersAreNewestFirstInLocalTimeAndTrimmedToTheNewestFiveMillion()
        {
            var dao = Container.Resolve<ITransferEventDao>();
            var now = DateTime.Now;
            await dao.Save(new Transfer { FullPath = "/old", Time = now.AddHours(-1), Type = TransferEventType.RemoteMove });
            await dao.Save(new Transfer { FullPath = "/new", Time = now, Type = TransferEventType.LocalCreate });

            // -1 asks for every row with no limit.
            var all = (await dao.GetAll(-1)).ToList();
            Assert.Equal(new[] { "/new", "/old" }, all.Select(t => t.FullPath));
            Assert.Equal(TransferEventType.RemoteMove, all[1].Type);
            Assert.Equal(DateTimeKind.Local, all[0].Time.Kind);
            Assert.Equal(now.ToString("yyyy-MM-dd HH:mm:ss"), all[0].Time.ToString("yyyy-MM-dd HH:mm:ss"));
            Assert.Single(await dao.GetAll(1));

            // 2 existing rows plus 4,999,999 filler rows make 5,000,001. After the save below
            // there are 5,000,002, and the count ends at 5,000,000, so two rows go, including
            // /old. The filler rows carry older times, so the trim does not go by the Time column
            // alone.
            Sql("WITH RECURSIVE n(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM n LIMIT 4999999) " +
                "INSERT INTO SyncTransferEvent (FullPath, Time, Type) SELECT 'p' || x, '2020-01-01 00:00:00', 'LocalCreate' FROM n");
            await dao.Save(new Transfer { FullPath = "/last", Time = now, Type = TransferEventType.LocalDelete });
            Assert.Equal(5000000L, Scalar("SELECT COUNT(*) FROM SyncTransferEvent"));
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM SyncTransferEvent WHERE FullPath = '/old'"));

            await dao.DeleteAll();
            Assert.Empty(await dao.GetAll(-1));
        }

        [Fact]
        public void SettingsReplaceOnTheSameKeyAndFollowTheAmbientTransaction()
        {
            var dao = Container.Resolve<IAppSettingDao>();
            dao.Save("k", "1");
            dao.Save("k", "2");
            Assert.Equal("2", dao.Get("k"));
            Assert.Null(dao.Get("missing"));

            // A scope disposed without Complete rolls back. Inside it the DAO sees its own write
            // of 3; afterwards the value is 2 again, so the DAO enlists in the ambient
            // transaction.
            using (new TransactionScope())
            {
                dao.Save("k", "3");
                Assert.Equal("3", dao.Get("k"));
            }
            Assert.Equal("2", dao.Get("k"));

            using (var scope = new TransactionScope())
            {
                dao.Delete("k");
                // Complete makes the delete commit when the scope is disposed.
                scope.Complete();
            }
            Assert.Null(dao.Get("k"));
        }

        [Fact]
        public void ATransactionWaitsForAnotherThreadsTransaction()
        {
            var dao = Container.Resolve<IAppSettingDao>();
            Task other;
            using (var scope = new TransactionScope())
            {
                dao.Save("a", "1");
                other = Task.Run(() =>
                {
                    using (var otherScope = new TransactionScope())
                    {
                        dao.Save("b", "2");
                        otherScope.Complete();
                    }
                });
                // The other thread now waits for this transaction's write, and this thread goes on.
                Thread.Sleep(500);
                // This transaction still reads its own uncommitted write while the other thread's
                // transaction waits.
                Assert.Equal("1", dao.Get("a"));
                // Committing releases the other thread so its save can go through.
                scope.Complete();
            }
            // Wait rethrows any failure from the other thread, so an error there fails the fact.
            other.Wait();
            Assert.Equal("2", dao.Get("b"));
        }
    }
}
