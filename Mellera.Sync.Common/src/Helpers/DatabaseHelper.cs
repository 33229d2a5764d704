/*
 * Brings the local database schema up to the application's version. UpdateDatabase compares the
 * running version with the version stored for the database: a newer application runs the upgrade,
 * an older one throws, and an equal one does nothing. The upgrade runs in one transaction scope.
 * It deletes the database file when the stored version is 0.0, has every resolved IDaoBase
 * validate its table, applies the version-gated migrations oldest first, and then records the new
 * version. IsNewVersion makes the same comparison without changing anything.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Mellera.Sync.Common.Dao;
using Mellera.Sync.Common.Entities;
using Mellera.Sync.Common.Ioc;
using Mellera.Sync.Common.Utils;

namespace Mellera.Sync.Common.Helpers
{
    public static class DatabaseHelper
    {
		private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void UpdateDatabase()
        {
            var appVersion = ApplicationHelper.GetCurrentVersion();
            var oldVersion = ApplicationHelper.GetDatabaseVersion();

            if (appVersion > oldVersion)
            {
                try
                {
                    logger.InfoFormat("Starting to update database v{0} to v{1}", oldVersion.ToString(), appVersion.ToString());
                    // Resolved up front and passed to UpdateToVersion2_5, which reads the account
                    // before its SQL drops the Account table.
                    var accDao = Container.Resolve<IAccountDao>();
                    using (var trans = new System.Transactions.TransactionScope())
                    {
                        // A stored version of 0.0 makes the upgrade delete the file, rebuild the
                        // tables from scratch and skip the migrations below.
                        if (oldVersion == new Version(0, 0))
                        {
                            DeleteDatabase();
                        }

                        // Create tables if it doesn't exists
                        Container.Instance.ResolveAll<IDaoBase>().ToList().ForEach(d => d.ValidateTable());

                        if (oldVersion != new Version(0, 0))
                        {
                            // Each migration is gated separately: a database at 2.1 runs both, one
                            // at 2.3 runs only the second, and one at 2.4.100 or later runs
                            // neither.
                            if (oldVersion < new Version(2, 2, 0))
                            {
                                UpdateToVersion2_2();
                            }

                            if (oldVersion < new Version(2, 4, 100))
                            {
                                UpdateToVersion2_5(accDao);
                            }
                        }

                        // The version is stored only after all migrations succeed; an exception
                        // before Complete leaves the scope uncompleted, and disposing it aborts
                        // the transaction.
                        ApplicationHelper.SetDatabaseVersion(appVersion);
                        trans.Complete();
                    }

                    logger.Info("Database update complete!");
                }
                catch (Exception e)
                {
                    throw new Exception("Failed to update database to current version!", e);
                }
            }
            else if (appVersion < oldVersion)
            {
                logger.Info("Database version is higher than application version. Throwing exception..");
                throw new Exception("Database version is higher than application version!");
            }
            else
            {
                logger.Debug("Database is up to date!");
            }
        }

        public static bool IsNewVersion() 
        {
            var appVersion = ApplicationHelper.GetCurrentVersion();
            var oldVersion = ApplicationHelper.GetDatabaseVersion();

            return appVersion > oldVersion;
        }

        private static void DeleteDatabase()
        {
            // Connections are closed first so that no open connection holds the file when it is
            // deleted.
            ConnectionManager.CloseAllConections();

            // Delete database
            File.Delete(ConnectionManager.GetDatabasePath());
        }

        private static void UpdateToVersion2_2()
        {
            var appSettingDao = Container.Resolve<IAppSettingDao>();
            // Replaces a plain stored proxy password with its encrypted form; an absent or empty
            // value is left alone.
            var proxyPassword = appSettingDao.Get("ProxyPassword");
            if (!string.IsNullOrEmpty(proxyPassword))
            {
                var encryptedPassword = ApplicationHelper.EncryptPassword(proxyPassword);
                appSettingDao.Save("ProxyPassword", encryptedPassword);
            }
        }

        private static void UpdateToVersion2_5(IAccountDao accDao)
        {
            // The account's password and id are copied into application settings before the SQL
            // below drops the Account table.
            var acc = accDao.Get();
            if (acc != null)
            {
                ApplicationHelper.SetTemporaryPassword(acc.Password);
                ApplicationHelper.SetLicenseId(acc.Id);
            }

            var password = accDao.Get()?.Password;
            var accountGuid = accDao.Get()?.Id;
            if (accountGuid != null)
            {
                ApplicationHelper.SetLicenseId(accountGuid.Value);
            }

            if (DaoHelper.TableExists("SyncFolder"))
            {
                using (var comand = ConnectionManager.GetConnection().CreateCommand())
                {
                    comand.CommandType = System.Data.CommandType.Text;
                    // Rebuilds SyncFolder with a new RootFolderId column, filled with the empty
                    // Guid for every existing row. It then copies each Account's Username and
                    // ComputerName into AppSettings as Username and LicenseName and drops Account.
                    comand.CommandText = "ALTER TABLE [SyncFolder] RENAME TO [TmpSyncFolder]; CREATE TABLE [SyncFolder] ([LocalReplicaId] UNIQUEIDENTIFIER PRIMARY KEY NOT NULL, [RemoteReplicaId] UNIQUEIDENTIFIER NOT NULL, [RootFolderId] UNIQUEIDENTIFIER NOT NULL, [LocalPath] VARCHAR(256) NOT NULL, [IsTeam] BIT NOT NULL); INSERT INTO [SyncFolder] ([LocalReplicaId], [RemoteReplicaId], [RootFolderId], [LocalPath], [IsTeam]) SELECT [LocalReplicaId], [RemoteReplicaId], @EmptyGuid, [LocalPath], [IsTeam] FROM [TmpSyncFolder]; DROP TABLE [TmpSyncFolder]; INSERT INTO [AppSettings] ([Id], [Value])SELECT 'Username', [Username] FROM [Account]; INSERT INTO [AppSettings] ([Id], [Value])SELECT 'LicenseName', [ComputerName] FROM [Account]; DROP TABLE [Account];";
                    comand.Parameters.Add("@EmptyGuid", System.Data.DbType.Guid).Value = Guid.Empty;

                    comand.ExecuteNonQuery();
                }
            }
        }
    }
}
