/*
 * Drives DatabaseHelper.UpdateDatabase from an absent database, from a hand-built pre-2.2 layout
 * at two stored versions, and from a database marked newer than the program. It checks the tables
 * that result, the settings moved out of the old Account table and the stored version. The
 * constructor only resets and builds no schema, so each fact decides what exists before the
 * upgrade runs. CreateOldLayout writes the old tables and rows with raw SQL. Because the program
 * version must exceed 2.4.100, every upgrade ends at GetCurrentVersion.
 */
using System;
using System.Data;
using System.Linq;
using Mellera.Sync.Common.Dao;
using Mellera.Sync.Common.Helpers;
using Mellera.Sync.Common.Ioc;
using Mellera.Sync.Common.Utils;
using Xunit;
using static Mellera.Sync.Tests.Common.SettingsDatabase;

namespace Mellera.Sync.Tests.Common
{
    [Collection(SettingsDatabase.Name)]
    public class DatabaseHelperTests
    {
        /// <summary>
        /// Shared by CreateOldLayout and the assertions, so the migrated values can be matched
        /// against what was inserted.
        /// </summary>
        static readonly Guid AccountId = Guid.NewGuid();
        static readonly Guid Replica = Guid.NewGuid();

        public DatabaseHelperTests()
        {
            Reset();
            Assert.True(ApplicationHelper.GetCurrentVersion() > new Version(2, 4, 100), "The assemblies' version must be past the last upgrade step.");
        }

        static bool Exists(string table) => DaoHelper.TableExists(table);

        [Fact]
        public void FromNoDatabaseEveryTableIsMadeAndAnyOldFileIsDropped()
        {
            Sql("CREATE TABLE Junk (Id INTEGER)");
            // App reads these before it updates the database.
            Assert.False(ApplicationHelper.GetIsResourceOwnerFlow());
            // A database with no stored version counts as new, which sends UpdateDatabase down the
            // full-rebuild path.
            Assert.True(DatabaseHelper.IsNewVersion());

            DatabaseHelper.UpdateDatabase();

            Assert.False(Exists("Junk"));
            Assert.True(new[] { "AppSettings", "SyncFolder", "Folders", "SyncEvent", "SyncTransferEvent" }.All(Exists));
            // The current layout has no Account table.
            Assert.False(Exists("Account"));
            Assert.Equal(ApplicationHelper.GetCurrentVersion(), ApplicationHelper.GetDatabaseVersion());
            Assert.False(DatabaseHelper.IsNewVersion());

            // Up to date: a second run keeps the data.
            ApplicationHelper.SetUsername("anna");
            // With the stored version equal to the current one, the second run changes nothing, so
            // the user name survives.
            DatabaseHelper.UpdateDatabase();
            Assert.Equal("anna", ApplicationHelper.GetUsername());
        }

        /// <summary>
        /// The layout before 2.2: a plain proxy password, the account in its own table and sync
        /// folders without a root folder id.
        /// </summary>
        static void CreateOldLayout(string version, string proxyPassword)
        {
            // SyncFolder here has no RootFolderId column, and Account keeps the password as
            // binary.
            Sql("CREATE TABLE AppSettings (Id VARCHAR(40) NOT NULL PRIMARY KEY, Value VARCHAR(256) NOT NULL);" +
                "CREATE TABLE Account (Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY, Username VARCHAR(64) NOT NULL, PasswordHash VARBINARY(500) NOT NULL, Hostname VARCHAR(128) NOT NULL, ComputerName VARCHAR(128) NOT NULL);" +
                "CREATE TABLE SyncFolder (LocalReplicaId UNIQUEIDENTIFIER PRIMARY KEY NOT NULL, RemoteReplicaId UNIQUEIDENTIFIER NOT NULL, LocalPath VARCHAR(256) NOT NULL, IsTeam BIT NOT NULL);" +
                "CREATE TABLE Folders (Id UNIQUEIDENTIFIER NOT NULL, FolderName VARCHAR(256) NOT NULL, PRIMARY KEY (Id, FolderName));");
            using (var command = ConnectionManager.GetConnection().CreateCommand())
            {
                // One command holds several statements: the version and proxy password go into
                // AppSettings, plus one account row and one sync folder whose local and remote
                // replica ids are both Replica.
                command.CommandText = "INSERT INTO AppSettings VALUES ('DatabaseVersion', @Version), ('ProxyPassword', @Proxy);" +
                    "INSERT INTO Account VALUES (@Id, 'anna', @Password, 'https://old.example/', 'PC-1');" +
                    "INSERT INTO SyncFolder VALUES (@Replica, @Replica, '/sync/Mellera', 0);";
                command.Parameters.Add("@Version", DbType.String).Value = version;
                command.Parameters.Add("@Proxy", DbType.String).Value = proxyPassword;
                command.Parameters.Add("@Id", DbType.Guid).Value = AccountId;
                command.Parameters.Add("@Password", DbType.Binary).Value = DaoHelper.Protect("secret");
                command.Parameters.Add("@Replica", DbType.Guid).Value = Replica;
                command.ExecuteNonQuery();
            }
        }

        [Fact]
        public void From2_1TheProxyPasswordIsEncryptedAndTheAccountMovesToTheSettings()
        {
            CreateOldLayout("2.1.0", "proxy-pw");

            DatabaseHelper.UpdateDatabase();

            // The raw row no longer equals the plain text while the getter still returns it, so
            // the proxy-encryption step ran for 2.1.0.
            Assert.NotEqual("proxy-pw", Container.Resolve<IAppSettingDao>().Get("ProxyPassword"));
            Assert.Equal("proxy-pw", ApplicationHelper.GetProxySettings().Password);
            // The Account row is spread over the settings: the password becomes the temporary
            // password, Id the license id, and ComputerName the license name.
            Assert.Equal("secret", ApplicationHelper.GetTemporaryPassword());
            Assert.Equal(AccountId, ApplicationHelper.GetLicenseId());
            Assert.Equal("anna", ApplicationHelper.GetUsername());
            Assert.Equal("PC-1", ApplicationHelper.GetLicenseName());
            Assert.False(Exists("Account"));
            var folder = Container.Resolve<ISyncFolderDao>().GetAll().Single();
            Assert.Equal(Replica, folder.LocalReplicaId);
            // The added RootFolderId column starts as Guid.Empty for existing folders.
            Assert.Equal(Guid.Empty, folder.RootFolderId);
            Assert.Equal("/sync/Mellera", folder.LocalPath);
            Assert.Equal(ApplicationHelper.GetCurrentVersion(), ApplicationHelper.GetDatabaseVersion());
        }

        [Fact]
        public void From2_3OnlyTheAccountStepRuns()
        {
            CreateOldLayout("2.3.0", ApplicationHelper.EncryptPassword("proxy-pw"));

            DatabaseHelper.UpdateDatabase();

            Assert.Equal("proxy-pw", ApplicationHelper.GetProxySettings().Password);
            Assert.Equal(AccountId, ApplicationHelper.GetLicenseId());
            Assert.False(Exists("Account"));
        }

        [Fact]
        public void ADatabaseNewerThanTheProgramIsRefused()
        {
            DatabaseHelper.UpdateDatabase();
            ApplicationHelper.SetDatabaseVersion(new Version(99, 0));

            // Assert.Throws requires exactly System.Exception, not a subtype.
            Assert.Throws<Exception>(() => DatabaseHelper.UpdateDatabase());
            // The refused database is not reported as new, so it is not rebuilt.
            Assert.False(DatabaseHelper.IsNewVersion());
        }
    }
}
