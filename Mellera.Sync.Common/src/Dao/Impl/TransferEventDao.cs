/*
 * Keeps a capped history of file transfer events in the SQLite table SyncTransferEvent. Save
 * inserts one row and, in the same command, trims the table to the 5,000,000 newest Ids. GetAll
 * reads the newest rows by time and maps each one through TransferEventItem. DeleteAll empties the
 * table and resets its Id counter. Times are stored as UTC text and read back in local time, and
 * types are stored by enum member name.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Mellera.Sync.Common.Entities;
using Mellera.Sync.Common.Helpers;
using Mellera.Sync.Common.Utils;
using Mellera.Sync.Common.BaseClasses;

namespace Mellera.Sync.Common.Dao.Impl
{
    public class TransferEventDao : DaoBase, ITransferEventDao
    {
        #region Internal classes
        /// <summary>
        /// Read-only row mapping. The constructor expects the reader to be on a row holding Id,
        /// FullPath, Time and Type columns.
        /// </summary>
        public class TransferEventItem : ITransferEventItem
        {
            public int Id { get; private set; }
            public string FullPath { get; private set; }
            public DateTime Time { get; private set; }
            public TransferEventType Type { get; private set; }

            public TransferEventItem(IDataReader reader)
            {
                Id = DaoHelper.GetValue<int>(reader, "Id");
                FullPath = DaoHelper.GetValue<string>(reader, "FullPath");
                // Time is written as UTC text, so the kind is restamped as Utc after reading and
                // the value is then shown in local time.
                Time = DateTime.SpecifyKind(DaoHelper.GetValue<DateTime>(reader, "Time"), DateTimeKind.Utc).ToLocalTime();
                // Type is stored as the member name, so renaming a TransferEventType member
                // changes how existing rows parse.
                Type = EnumHelper.ParseEnum<TransferEventType>(DaoHelper.GetValue<string>(reader, "Type"));
            }
        }
        #endregion

        /// <summary>
        /// The largest number of rows kept. Save deletes every row beyond this many newest Ids.
        /// </summary>
        private const int HISTORYPOSTLIMIT = 5000000;

        protected override string CreateTableStatement
        {
            get
            {
                // Time is a text column. Its fixed yyyy-MM-dd HH:mm:ss form sorts as text in time
                // order, which the ORDER BY in GetAll depends on.
                return "CREATE TABLE [SyncTransferEvent] ([Id] INTEGER PRIMARY KEY AUTOINCREMENT, [FullPath] VARCHAR(256) NOT NULL," +
                    "[Time] VARCHAR(64) NOT NULL, [Type] VARCHAR(32) NOT NULL);";
            }
        }

        protected override string Tablename
        {
            get { return "SyncTransferEvent"; }
        }

        public async Task<ITransferEventItem> Save(ITransferEventItem syncTransferEvent, CancellationToken cancellationToken)
        {
            using (SQLiteCommand command = ConnectionManager.GetConnection().CreateCommand())
            {
                command.CommandType = CommandType.Text;
                // LIMIT -1 means no limit in SQLite, so the subquery skips the newest @Limit Ids
                // and deletes every older row. For example, at 5,000,001 rows only the row with
                // the smallest Id is removed.
                command.CommandText =
                     "INSERT INTO [SyncTransferEvent] ([FullPath], [Time], [Type]) VALUES (@FullPath, @Time, @Type); " +
                    "DELETE FROM [SyncTransferEvent] WHERE [Id] IN (SELECT [Id] FROM [SyncTransferEvent] ORDER BY [Id] DESC LIMIT -1 OFFSET @Limit)"
                    ;

                command.Parameters.Add("@FullPath", DbType.String).Value = syncTransferEvent.FullPath;
                // Stored as UTC to whole seconds, so any fractional seconds are dropped. The
                // invariant culture keeps the digits and separators fixed.
                command.Parameters.Add("@Time", DbType.String).Value = syncTransferEvent.Time.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                command.Parameters.Add("@Type", DbType.String).Value = syncTransferEvent.Type.ToString();
                command.Parameters.Add("@Limit", DbType.UInt32).Value = HISTORYPOSTLIMIT;

                await command.ExecuteNonQueryAsync(cancellationToken);
            }
            // Returns the argument as it was given. The new row's Id is not read back.
            return syncTransferEvent;
        }

        public async Task<IEnumerable<ITransferEventItem>> GetAll(int top, CancellationToken cancellationToken)
        {
            List<ITransferEventItem> result = new List<ITransferEventItem>();
            using (SQLiteCommand command = ConnectionManager.GetConnection().CreateCommand())
            {
                command.CommandType = CommandType.Text;
                // Sorted by the UTC text, newest first. SQLite treats a negative LIMIT as no
                // limit, so a top below zero returns every row.
                command.CommandText = "SELECT [Id], [FullPath], [Time], [Type] FROM [SyncTransferEvent] ORDER BY [Time] DESC LIMIT @Limit;";
                command.Parameters.Add("@Limit", DbType.Int32).Value = top;
                using (DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken))
                {
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        result.Add(new TransferEventItem(reader));
                    }
                    reader.Close();
                }
            }
            return result;
        }

        public async Task DeleteAll(CancellationToken cancellationToken)
        {
            using (SQLiteCommand command = ConnectionManager.GetConnection().CreateCommand())
            {
                command.CommandType = CommandType.Text;
                // Removing the sqlite_sequence entry restarts AUTOINCREMENT, so the next inserted
                // row gets Id 1 again.
                command.CommandText = "DELETE FROM [SyncTransferEvent]; DELETE FROM [sqlite_sequence] WHERE name='SyncTransferEvent';";
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
        }

    }
}
