/*
 * Stores the single sync account in the SQLite Account table and upgrades an older schema the
 * first time an account is read. Get calls Migrate before it queries. While the legacy Setting
 * table exists, Migrate copies Setting, Folder and File data into Account, SyncFolder and Folders
 * and then drops the legacy tables. Saves are upserts keyed on Id. The password is written in
 * protected form to a binary column and is unprotected again when a row is read into the nested
 * Account type.
 */
namespace Mellera.Sync.Common.Dao.Impl
{
	using System;
	using System.Data;
	using System.Data.SQLite;
	using Helpers;
	using Entities;
	using Utils;

	public class AccountDao : DaoBase, IAccountDao
	{
		#region Methods

		/// <summary>
		/// Returns the first row the reader yields, or null when the table is empty.
		/// </summary>
		public IAccount Get()
		{
			Migrate();

			using (var command = ConnectionManager.GetConnection().CreateCommand())
			{
				command.CommandType = CommandType.Text;
				command.CommandText = "SELECT Id, Username, PasswordHash, Hostname, ComputerName FROM Account";

				using (var reader = command.ExecuteReader())
				{
					if (reader.Read())
						return new Account(reader);
				}
			}

			return null;
		}

		public IAccount Save(Guid id, string username, string password, string hostname, string computerName)
		{
			var account = new Account(id, username, password, hostname, computerName);

			return Save(account);
		}

		/// <summary>
		/// INSERT OR REPLACE replaces any row with the same Id, so saving an existing account
		/// overwrites every column. The same object is returned unchanged.
		/// </summary>
		public IAccount Save(IAccount account)
		{
			using (var command = ConnectionManager.GetConnection().CreateCommand())
			{
				command.CommandType = CommandType.Text;
				command.CommandText = "INSERT OR REPLACE INTO Account (Id, Username, PasswordHash, Hostname, ComputerName) VALUES (@Id, @Username, @PasswordHash, @Hostname, @ComputerName)";
				command.Parameters.Add("@Id", DbType.Guid).Value = account.Id;
				command.Parameters.Add("@Username", DbType.String).Value = account.Username;
				// The password held in memory is stored only after DaoHelper.Protect, and
				// Account(IDataReader) passes it back through Unprotect.
				command.Parameters.Add("@PasswordHash", DbType.Binary).Value = DaoHelper.Protect(account.Password);
				command.Parameters.Add("@Hostname", DbType.String).Value = account.Hostname;
				command.Parameters.Add("@ComputerName", DbType.String).Value = account.ComputerName;
				command.ExecuteNonQuery();
			}

			return account;
		}

		/// <summary>
		/// Removes every account row, whatever its Id.
		/// </summary>
		public void Delete()
		{
			using (var command = ConnectionManager.GetConnection().CreateCommand())
			{
				command.CommandType = CommandType.Text;
				command.CommandText = "DELETE FROM Account";
				command.ExecuteNonQuery();
			}
		}

		#endregion Methods

		#region Properties

		protected override string Tablename
		{
			get { return "Account"; }
		}

		protected override string CreateTableStatement
		{
			get { return "CREATE TABLE Account (Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY, Username VARCHAR(64) NOT NULL, PasswordHash VARBINARY(500) NOT NULL, Hostname VARCHAR(128) NOT NULL, ComputerName VARCHAR(128) NOT NULL);"; }
		}

		#endregion Properties

		#region Private members

		/// <summary>
		/// Runs only while the legacy Setting table exists. The batch below drops that table, so
		/// later calls return at once, which also keeps the Get call further down from recursing.
		/// </summary>
		private void Migrate()
		{
			if (!DaoHelper.TableExists("Setting"))
				return;

			using (var command = ConnectionManager.GetConnection().CreateCommand())
			{
				command.CommandType = CommandType.Text;
				// Target tables are cleared first, so the copy replaces rather than merges. Only
				// settings with IsUnlinked = 0 are carried over. Folders rows are keyed by the
				// legacy LocalReplicaId, which becomes SyncFolder.LocalReplicaId, and every
				// migrated folder gets IsTeam = 0.
				command.CommandText = "DELETE FROM Account; " +
										"DELETE FROM Folders; " +
										"DELETE FROM SyncFolder; " +
										"INSERT INTO Account (Id, Username, PasswordHash, Hostname, ComputerName) SELECT Id, UserName, PasswordHash, HostName, ComputerName FROM Setting WHERE IsUnlinked = 0; " +
										"INSERT INTO SyncFolder (LocalReplicaId, RemoteReplicaId, LocalPath, IsTeam) SELECT LocalReplicaId, RemoteReplicaId, LocalPath, 0 FROM Setting WHERE IsUnlinked = 0; " +
										"INSERT INTO Folders (Id, FolderName) SELECT a.LocalReplicaId, b.Path FROM Setting a JOIN Folder b ON b.SettingId = a.Id WHERE a.IsUnlinked = 0; " +
										"INSERT INTO AppSettings (Id, Value) VALUES('IsFirstTimeInfoShown', 'True'); " +
										"DROP TABLE Setting; " +
										"DROP TABLE File; " +
										"DROP TABLE Folder;";

				command.ExecuteNonQuery();
			}

			// Get re-enters Migrate, which now returns early because Setting was dropped above.
			var account = Get();

			if (account != null)
			{
				if (!account.Hostname.StartsWith("http", StringComparison.Ordinal))
					account.Hostname = new UriBuilder("https", account.Hostname).Uri.ToString();

				// Writes the account back through Save, which protects the password again.
				Save(account);
			}

			logger.Info("Migrating old settings");
		}

		#endregion Private members

		#region DaoBase members

		/// <summary>
		/// Performs no checks for the Account table.
		/// </summary>
		public override void ValidateTable()
		{
		}

		#endregion DaoBase members

		#region Account class

		/// <summary>
		/// Value type returned by Get and accepted by Save. It holds the password in unprotected
		/// form.
		/// </summary>
		private class Account : IAccount
		{
			#region Constructors

			public Account(Guid Id, string username, string password, string hostname, string computerName)
			{
				this.Id = Id;
				this.Username = username;
				this.Password = password;
				this.Hostname = hostname;
				this.ComputerName = computerName;
			}

			/// <summary>
			/// Builds from the reader's current row. PasswordHash is unprotected here, so Password
			/// holds the plain value.
			/// </summary>
			public Account(IDataReader reader)
			{
				this.Id = DaoHelper.GetValue<Guid>(reader, "Id");
				this.Username = DaoHelper.GetValue<string>(reader, "Username");
				this.Password = DaoHelper.Unprotect(DaoHelper.GetValue<byte[]>(reader, "PasswordHash"));
				this.Hostname = DaoHelper.GetValue<string>(reader, "Hostname");
				this.ComputerName = DaoHelper.GetValue<string>(reader, "ComputerName");
			}

			#endregion Constructors

			#region Properties

			public Guid Id { get; set; }

			public string Username { get; set; }

			public string Password { get; set; }

			public string Hostname { get; set; }

			public string ComputerName { get; set; }

			#endregion Properties
		}

		#endregion Account class
	}
}
