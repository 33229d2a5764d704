using System;
using System.IO;
using Castle.MicroKernel.Registration;
using Mellera.Sync.Common.Dao;
using Mellera.Sync.Common.Dao.Impl;
using Mellera.Sync.Common.Ioc;
using Mellera.Sync.Common.Utils;
using Xunit;

namespace Mellera.Sync.Tests.Common
{
    /// <summary>
    /// Tests that use the settings database (setting.db under the test HOME) or the container run
    /// one at a time in this collection.
    /// </summary>
    [CollectionDefinition(Name)]
    public class SettingsDatabase
    {
        public const string Name = "SettingsDatabase";

        /// <summary>
        /// Deletes setting.db and registers the DAOs as App.InstallComponents does.
        /// </summary>
        public static void Reset()
        {
            Container.Dispose();
            Container.Instance.Register(
                Component.For<IAppSettingDao, IDaoBase>().ImplementedBy<AppSettingDao>(),
                Component.For<ISyncFolderDao, IDaoBase>().ImplementedBy<SyncFolderDao>(),
                Component.For<IAccountDao, IDaoBase>().ImplementedBy<AccountDao>(),
                Component.For<ITransferEventDao, IDaoBase>().ImplementedBy<TransferEventDao>(),
                Component.For<ISyncEventDao, IDaoBase>().ImplementedBy<SyncEventDao>());
            ConnectionManager.CloseAllConections();
            File.Delete(ConnectionManager.GetDatabasePath());
        }

        public static void Sql(string sql)
        {
            using (var command = ConnectionManager.GetConnection().CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        public static object Scalar(string sql)
        {
            using (var command = ConnectionManager.GetConnection().CreateCommand())
            {
                command.CommandText = sql;
                return command.ExecuteScalar();
            }
        }
    }
}
