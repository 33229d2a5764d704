/*
 * Records a rolling history of sync events in the SyncEvent table and reads it back newest first.
 * Each insert is followed by a trim that keeps only the newest HISTORYPOSTLIMIT rows by Id. The
 * table's unique LocalPath constraint means each path keeps only its latest event. Times are
 * written as invariant UTC text, types as enum names and root folder ids as GUID strings, and
 * GetAll parses each one back.
 */
using System.Data;

namespace Mellera.Sync.Common.Dao.Impl
{
	using System;
	using Utils;
	using System.Data.Common;
	using System.Collections.Generic;
	using System.Data.SQLite;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Globalization;
	using Helpers;
	using Entities;

	public class SyncEventDao : DaoBase, ISyncEventDao
	{
		#region Nested helper class

		/// <summary>
		/// Read-only row type built by GetAll, with private setters.
		/// </summary>
		private class SyncEvent : ISyncEventItem
		{
			#region Properties

			public int Id
			{
				get;
				private set;
			}

			public string FullPath
			{
				get;
				private set;
			}

			public DateTime Time
			{
				get;
				private set;
			}

			public SyncEventType Type
			{
				get;
				private set;
			}

			public Guid RootFolderId
			{
				get;
				private set;
			}

			#endregion Properties

			#region Constructor

			public SyncEvent(int id, string path, DateTime time, SyncEventType type, Guid rootFolderId)
			{
				Id = id;
				FullPath = path;
				Time = time;
				Type = type;
				RootFolderId = rootFolderId;
			}

			#endregion Constructor
		}

		#endregion

		#region Methods

		/// <summary>
		/// top is bound to LIMIT, and with the default -1 SQLite applies no limit, so every row
		/// comes back; top = 50 returns the 50 latest. Sorting on the text Time is chronological
		/// because Save writes the fixed yyyy-MM-dd HH:mm:ss form.
		/// </summary>
		public async Task<IEnumerable<ISyncEventItem>> GetAll(int top = -1, CancellationToken cancellationToken = default(CancellationToken))
		{
			var result = new List<ISyncEventItem>();

			using (var command = ConnectionManager.GetConnection().CreateCommand())
			{
				command.CommandType = CommandType.Text;
				command.CommandText = "SELECT [Id], [LocalPath], [Time], [Type], [RootFolderId] FROM [SyncEvent] ORDER BY [Time] DESC LIMIT @Limit;";
				command.Parameters.Add("@Limit", DbType.Int32).Value = top;

				using (var reader = await command.ExecuteReaderAsync(cancellationToken))
				{
					while (await reader.ReadAsync(cancellationToken))
					{
						int id = reader.GetInt32(0);
						string localPath = reader.GetString(1);
						// Time is stored as UTC text in Save and is read back as local time.
						DateTime time = DateTime.Parse(reader.GetString(2), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
						// Type holds the enum name that Save writes via ToString.
						SyncEventType type = EnumHelper.ParseEnum<SyncEventType>(reader.GetString(3));
						Guid rootFolderId = new Guid(reader.GetString(4));

						ISyncEventItem syncEvent = new SyncEvent(id, localPath, time, type, rootFolderId);

						result.Add(syncEvent);
					}

					reader.Close();
				}
			}

			return result;
		}

		public async Task<ISyncEventItem> Save(ISyncEventItem syncEvent, CancellationToken cancellationToken)
		{
			using (var command = ConnectionManager.GetConnection().CreateCommand())
			{
				command.CommandType = CommandType.Text;
				// The unique LocalPath constraint replaces any earlier row for the same path,
				// giving the new event a fresh Id. The DELETE then skips the newest
				// HISTORYPOSTLIMIT Ids and removes the rest. With a limit of 3 and Ids 1 to 5, it
				// keeps 5, 4 and 3 and deletes 2 and 1.
				command.CommandText = "INSERT INTO [SyncEvent] ([LocalPath], [Time], [Type], [RootFolderId]) VALUES (@LocalPath, @Time, @Type, @RootFolderId); " +
										"DELETE FROM [SyncEvent] WHERE [Id] IN (SELECT [Id] FROM [SyncEvent] ORDER BY [Id] DESC LIMIT -1 OFFSET @Limit)";
				command.Parameters.Add("@LocalPath", DbType.String).Value = syncEvent.FullPath;
				// Seconds are the finest unit stored. Converting to UTC first matches the
				// AssumeUniversal parse in GetAll.
				command.Parameters.Add("@Time", DbType.String).Value = syncEvent.Time.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
				command.Parameters.Add("@Type", DbType.String).Value = syncEvent.Type.ToString();
				command.Parameters.Add("@RootFolderId", DbType.String).Value = syncEvent.RootFolderId.ToString();
				command.Parameters.Add("@Limit", DbType.UInt32).Value = HISTORYPOSTLIMIT;
				await command.ExecuteNonQueryAsync(cancellationToken);
			}

			return syncEvent;
		}

		/// <summary>
		/// Saves items one at a time in order, each followed by its own trim. If cancellation stops
		/// the loop, the items saved before it stay stored.
		/// </summary>
		public async Task Save(IEnumerable<ISyncEventItem> syncEvent, CancellationToken cancellationToken)
		{
			foreach (ISyncEventItem item in syncEvent)
				await Save(item, cancellationToken);
		}

		/// <summary>
		/// The id is matched as text, in the same ToString form that Save writes.
		/// </summary>
		public async Task Delete(Guid rootFolderId, CancellationToken cancellationToken)
		{
			using (var command = ConnectionManager.GetConnection().CreateCommand())
			{
				command.CommandType = CommandType.Text;
				command.CommandText = "DELETE FROM [SyncEvent] WHERE [RootFolderId]=@RootFolderId";
				command.Parameters.Add("@RootFolderId", DbType.String).Value = rootFolderId.ToString();
				await command.ExecuteNonQueryAsync(cancellationToken);
			}
		}

		public async Task DeleteAll(CancellationToken cancellationToken)
		{
			using (var command = ConnectionManager.GetConnection().CreateCommand())
			{
				command.CommandType = CommandType.Text;
				// Clearing the sqlite_sequence entry resets AUTOINCREMENT, so the next inserted
				// event gets Id 1 again.
				command.CommandText = "DELETE FROM [SyncEvent]; " +
										"DELETE FROM [sqlite_sequence] WHERE name='SyncEvent';";
				await command.ExecuteNonQueryAsync(cancellationToken);
			}
		}

		#endregion Methods

		#region Properties

		protected override string Tablename => "SyncEvent";

		protected override string CreateTableStatement => "CREATE TABLE [SyncEvent] ([Id] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, [LocalPath] VARCHAR(256) NOT NULL, [Time] VARCHAR(64) NOT NULL, [Type] VARCHAR(64) NOT NULL, [RootFolderId] VARCHAR(64) NOT NULL, UNIQUE ([LocalPath]) ON CONFLICT REPLACE);";

		#endregion Properties

		/// <summary>
		/// Upper bound on stored events, applied after every insert.
		/// </summary>
		private const int HISTORYPOSTLIMIT = 3000000;
	}
}
