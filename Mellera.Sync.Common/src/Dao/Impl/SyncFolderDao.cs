/*
 * Stores sync folder pairings in the SyncFolder table and each folder's excluded subfolder names
 * in the Folders table; CreateTableStatement creates both tables together. Folders rows are keyed
 * by the folder's LocalReplicaId, so SetExcludeFolders and GetExcludeFolders take that id. Save
 * chooses between insert and update by reading every stored folder first. Delete clears both
 * tables in one batch.
 */
namespace Mellera.Sync.Common.Dao.Impl
{
	using System;
	using System.Data;
	using System.Collections.Generic;
	using Utils;
	using System.Linq;
	using Entities;
	using System.Data.SQLite;
	using Helpers;

	public class SyncFolderDao : DaoBase, ISyncFolderDao
	{
		#region Methods

		/// <summary>
		/// Turns every row into a SyncFolder object. An empty table returns an empty list, not
		/// null.
		/// </summary>
		public IEnumerable<ISyncFolder> GetAll()
		{
			List<SyncFolder> folders = null;

			using (var command = ConnectionManager.GetConnection().CreateCommand())
			{
				command.CommandType = CommandType.Text;
				command.CommandText = "SELECT LocalReplicaId, RemoteReplicaId, RootFolderId, LocalPath, IsTeam FROM SyncFolder";

				using (var reader = command.ExecuteReader())
				{
					folders = new List<SyncFolder>();

					while (reader.Read())
						folders.Add(new SyncFolder(reader));
				}
			}

			return folders;
		}

		public ISyncFolder Save(Guid localReplicaId, Guid remoteReplicaId, Guid rootFolderId, string localPath, bool isTeam)
		{
			SyncFolder syncFolder = new SyncFolder(localReplicaId, remoteReplicaId, rootFolderId, localPath, isTeam);

			return Save(syncFolder);
		}

		public ISyncFolder Save(ISyncFolder syncFolder)
		{
			// Existence is checked in memory against the full GetAll result, so each save costs a
			// read of the whole table.
			if (!GetAll().Any((sf) => sf.LocalReplicaId == syncFolder.LocalReplicaId))
			{
				using (var command = ConnectionManager.GetConnection().CreateCommand())
				{
					command.CommandType = CommandType.Text;
					command.CommandText = "INSERT INTO [SyncFolder] ([LocalReplicaId], [RemoteReplicaId], [RootFolderId], [LocalPath], [IsTeam]) VALUES (@LocalReplicaId, @RemoteReplicaId, @RootFolderId, @LocalPath, @IsTeam)";
					command.Parameters.Add("@LocalReplicaId", DbType.Guid).Value = syncFolder.LocalReplicaId;
					command.Parameters.Add("@RemoteReplicaId", DbType.Guid).Value = syncFolder.RemoteReplicaId;
					command.Parameters.Add("@RootFolderId", DbType.Guid).Value = syncFolder.RootFolderId;
					command.Parameters.Add("@LocalPath", DbType.String).Value = syncFolder.LocalPath;
					command.Parameters.Add("@IsTeam", DbType.Boolean).Value = syncFolder.IsTeam;
					command.ExecuteNonQuery();
				}
			}
			else
			{
				// An existing folder keeps its stored RemoteReplicaId and IsTeam; only LocalPath
				// and RootFolderId change.
				using (var command = ConnectionManager.GetConnection().CreateCommand())
				{
					command.CommandType = CommandType.Text;
					command.CommandText = "UPDATE [SyncFolder] SET [LocalPath] = @LocalPath, [RootFolderId] = @RootFolderId WHERE [LocalReplicaId] = @LocalReplicaId";
					command.Parameters.Add("@LocalPath", DbType.String).Value = syncFolder.LocalPath;
					command.Parameters.Add("@LocalReplicaId", DbType.Guid).Value = syncFolder.LocalReplicaId;
					command.Parameters.Add("@RootFolderId", DbType.Guid).Value = syncFolder.RootFolderId;
					command.ExecuteNonQuery();
				}
			}

			return syncFolder;
		}

		/// <summary>
		/// Removes every folder and every exclusion list in one batch.
		/// </summary>
		public void Delete()
		{
			using (var command = ConnectionManager.GetConnection().CreateCommand())
			{
				command.CommandType = CommandType.Text;
				command.CommandText = "DELETE FROM SyncFolder; " +
										"DELETE FROM Folders";
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Replaces the exclusion list for Id: old rows are deleted first, then each name is
		/// inserted with its own command. An empty sequence leaves no exclusions. Because (Id,
		/// FolderName) is the primary key, a name repeated in folders makes its second insert
		/// throw, and rows inserted before the failure stay.
		/// </summary>
		public void SetExcludeFolders(Guid Id, IEnumerable<string> folders)
		{
			using (var command = ConnectionManager.GetConnection().CreateCommand())
			{
				command.CommandType = CommandType.Text;
				command.CommandText = "DELETE FROM Folders WHERE Id = @Id";
				command.Parameters.Add("@Id", DbType.Guid).Value = Id;
				command.ExecuteNonQuery();
			}

			foreach (var folder in folders)
			{
				using (var command = ConnectionManager.GetConnection().CreateCommand())
				{
					command.CommandType = CommandType.Text;
					command.CommandText = "INSERT INTO Folders (Id, FolderName) VALUES (@Id, @FolderName)";
					command.Parameters.Add("@Id", DbType.Guid).Value = Id;
					command.Parameters.Add("@FolderName", DbType.String).Value = folder;
					command.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Returns an empty list when the id has no exclusions. Order is whatever SQLite returns.
		/// </summary>
		public IEnumerable<string> GetExcludeFolders(Guid Id)
		{
			var folders = new List<string>();

			using (var command = ConnectionManager.GetConnection().CreateCommand())
			{
				command.CommandType = CommandType.Text;
				command.CommandText = "SELECT FolderName FROM Folders WHERE Id = @Id";
				command.Parameters.Add("@Id", DbType.Guid).Value = Id;

				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
						folders.Add(DaoHelper.GetValue<string>(reader, "FolderName"));
				}
			}

			return folders;
		}

		#endregion Methods

		#region Properties

		protected override string Tablename
		{
			get { return "SyncFolder"; }
		}

		protected override string CreateTableStatement
		{
			get
			{
				// Folders has a composite key, so one folder id can hold many distinct names but
				// never the same name twice.
				return "CREATE TABLE SyncFolder (LocalReplicaId UNIQUEIDENTIFIER PRIMARY KEY NOT NULL, RemoteReplicaId UNIQUEIDENTIFIER NOT NULL, RootFolderId UNIQUEIDENTIFIER NOT NULL, LocalPath VARCHAR(256) NOT NULL, IsTeam BIT NOT NULL); " +
						 "CREATE TABLE Folders (Id UNIQUEIDENTIFIER NOT NULL, FolderName VARCHAR(256) NOT NULL, PRIMARY KEY (Id, FolderName));";
			}
		}

		#endregion Properties
	}

	#region SyncFolder class

	/// <summary>
	/// Concrete ISyncFolder used by the DAO's Save overload and by GetAll.
	/// </summary>
	internal class SyncFolder : ISyncFolder
	{
		#region Constructors

		public SyncFolder(Guid localReplicaId, Guid remoteReplicaId, Guid rootFolderId, string localPath, bool isTeam)
		{
			this.LocalReplicaId = localReplicaId;
			this.RemoteReplicaId = remoteReplicaId;
			this.RootFolderId = rootFolderId;
			this.LocalPath = localPath;
			this.IsTeam = isTeam;
		}

		/// <summary>
		/// Reads the reader's current row. Its column names must match the SELECT in GetAll.
		/// </summary>
		internal SyncFolder(IDataReader reader)
		{
			this.LocalReplicaId = DaoHelper.GetValue<Guid>(reader, "LocalReplicaId");
			this.RemoteReplicaId = DaoHelper.GetValue<Guid>(reader, "RemoteReplicaId");
			this.RootFolderId = DaoHelper.GetValue<Guid>(reader, "RootFolderId");
			this.LocalPath = DaoHelper.GetValue<string>(reader, "LocalPath");
			this.IsTeam = DaoHelper.GetValue<bool>(reader, "IsTeam");
		}

		#endregion Constructors

		#region Properties

		public Guid LocalReplicaId { get; set; }

		public Guid RemoteReplicaId { get; set; }

		public Guid RootFolderId { get; set; }

		public string LocalPath { get; set; }

		public bool IsTeam { get; set; }

		#endregion Properties
	}

	#endregion SyncFolder class
}
