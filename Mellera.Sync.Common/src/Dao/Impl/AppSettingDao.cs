/*
 * Keeps string application settings in the AppSettings table, one row per key. Writes are upserts,
 * and reads return null or an empty dictionary when nothing is stored.
 */
namespace Mellera.Sync.Common.Dao.Impl
{
	using System.Collections.Generic;
	using System.Data;
	using Utils;
	using System.Data.SQLite;

	public class AppSettingDao : DaoBase, IAppSettingDao
	{
		/// <summary>
		/// INSERT OR REPLACE on the primary key Id means saving an existing key overwrites its
		/// value instead of adding a second row.
		/// </summary>
		public void Save(string key, string value)
		{
			using (var command = ConnectionManager.GetConnection().CreateCommand())
			{
				command.CommandType = CommandType.Text;
				command.CommandText = "INSERT OR REPLACE INTO AppSettings (Id, Value) VALUES(@Id, @Value)";
				command.Parameters.Add("@Id", DbType.String).Value = key;
				command.Parameters.Add("@Value", DbType.String).Value = value;
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Deleting a key that is not stored affects no rows and does not fail.
		/// </summary>
		public void Delete(string key)
		{
			using (var command = ConnectionManager.GetConnection().CreateCommand())
			{
				command.CommandType = CommandType.Text;
				command.CommandText = "DELETE FROM AppSettings WHERE Id = @Id";
				command.Parameters.Add("@Id", DbType.String).Value = key;
				command.ExecuteNonQuery();
			}
		}

		public void Delete()
		{
			using (var command = ConnectionManager.GetConnection().CreateCommand())
			{
				command.CommandType = CommandType.Text;
				command.CommandText = "DELETE FROM AppSettings";
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Returns null when the key has no row. Value is declared NOT NULL, so a found row casts
		/// to string.
		/// </summary>
		public string Get(string key)
		{
			using (var command = ConnectionManager.GetConnection().CreateCommand())
			{
				command.CommandType = CommandType.Text;
				command.CommandText = "SELECT Id, Value FROM AppSettings WHERE Id = @Id";
				command.Parameters.Add("@Id", DbType.String).Value = key;

				using (var reader = command.ExecuteReader())
				{
					if (reader.Read())
						return (string)reader["Value"];
				}
			}

			return null;
		}

		/// <summary>
		/// Id is the primary key, so Dictionary.Add never meets a duplicate key here. An empty
		/// table yields an empty dictionary.
		/// </summary>
		public IDictionary<string, string> Get()
		{
			var dictionary = new Dictionary<string, string>();

			using (var command = ConnectionManager.GetConnection().CreateCommand())
			{
				command.CommandType = CommandType.Text;
				command.CommandText = "SELECT Id, Value FROM AppSettings";

				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
						dictionary.Add((string)reader["Id"], (string)reader["Value"]);
				}
			}

			return dictionary;
		}

		protected override string Tablename
		{
			get { return "AppSettings"; }
		}

		protected override string CreateTableStatement
		{
			get { return "CREATE TABLE AppSettings (Id VARCHAR(40) NOT NULL PRIMARY KEY, Value VARCHAR(256) NOT NULL);"; }
		}
	}
}
