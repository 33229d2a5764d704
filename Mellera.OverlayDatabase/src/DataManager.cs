/*
 * Keeps a SQLite file of overlay entries, each a path registered under an app id with an integer
 * status, and answers whether a path is covered by an entry of a given status. Open must run
 * first: it creates the file if missing, opens the single shared connection and creates the
 * Overlays table when it isn't found. Every other call then reuses that connection until Close
 * disposes it. Rows are keyed by app id and path, so adding the same pair again overwrites its
 * status. Directory queries also match entries stored beneath the directory.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace Mellera.OverlayDatabase
{
    public class DataManager : IDataManager
    {
        /// <summary>
        /// Location of the database file; the constructor rejects null.
        /// </summary>
        string m_Path;
        SQLiteConnection m_Connection;
        /// <summary>
        /// Set once the Overlays table has been found, so later VerifyTable calls skip the
        /// sqlite_master query.
        /// </summary>
        bool IsVerified;

        public DataManager(string path)
        {
            m_Path = path ?? throw new ArgumentNullException("path");
        }

        #region IDataManager members

        /// <summary>
        /// The order of steps matters: the file is created before connecting, and the table check
        /// needs the open connection.
        /// </summary>
        public void Open()
        {        
            if (!File.Exists(m_Path))
            {
                CreateDatabase();
            }

            m_Connection = new SQLiteConnection(string.Format("Data Source={0}", m_Path));
            m_Connection.Open();

            if (!VerifyTable())
            {
                CreateTables();
            }
        }

        public void Close()
        {
            if (m_Connection != null)
            {
                m_Connection.Dispose();
            }
        }

        /// <summary>
        /// INSERT OR REPLACE acts on the (AppId, Path) primary key. Adding ("app1", @"C:\a", 1) and
        /// then ("app1", @"C:\a", 2) leaves one row, with status 2.
        /// </summary>
        public void Add(string appId, string path, int status)
        {
            using (SQLiteCommand command = m_Connection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                command.CommandText = "INSERT OR REPLACE INTO Overlays (AppId, Path, Status) VALUES (@AppId, @Path, @Status)";

                command.Parameters.Add("@AppId", DbType.String).Value = appId;
                command.Parameters.Add("@Path", DbType.String).Value = path;
                command.Parameters.Add("@Status", DbType.Int32).Value = status;

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Clears every entry for every app; the table itself remains.
        /// </summary>
        public void Remove()
        {
            using (SQLiteCommand command = m_Connection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                command.CommandText = "DELETE FROM Overlays";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes all paths registered under this app id.
        /// </summary>
        public void Remove(string appId)
        {
            using (SQLiteCommand command = m_Connection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                command.CommandText = "DELETE FROM Overlays WHERE AppId = @AppId";

                command.Parameters.Add("@AppId", DbType.String).Value = appId;

                command.ExecuteNonQuery();
            }
        }

        public void Remove(string appId, string path)
        {
            using (SQLiteCommand command = m_Connection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                command.CommandText = "DELETE FROM Overlays WHERE AppId = @AppId AND Path = @Path";

                command.Parameters.Add("@AppId", DbType.String).Value = appId;
                command.Parameters.Add("@Path", DbType.String).Value = path;

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns true when an entry with this status equals the path or, for a directory, lies
        /// below it; entries of every app id count. Example: with C:\a\b stored at status 1,
        /// IsMember(@"C:\a", 1) is true and IsMember(@"C:\a", 2) is false.
        /// </summary>
        public bool IsMember(string path, int status)
        {
            bool isMember = false;
            // File.GetAttributes throws when the path is absent, so the path must exist on disk.
            bool isDirectory = (File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory;

            using (SQLiteCommand command = m_Connection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                command.CommandText = isDirectory ?
                    "select count(*) from Overlays where Status = @Status and (Path like @Path2 escape '|' or Path = @Path)" :
                    "select count(*) from Overlays where Status = @Status and Path = @Path";

                command.Parameters.Add("@Path", DbType.String).Value = path;
                if (isDirectory)
                {
                    // The backslash keeps siblings out: with path C:\a, pattern C:\a\% matches
                    // C:\a\b but not C:\ab. A % or _ in the path itself is escaped with |, which no path holds.
                    command.Parameters.Add("@Path2", DbType.String).Value = string.Format(@"{0}\%", path.Replace("%", "|%").Replace("_", "|_"));
                }
                command.Parameters.Add("@Status", DbType.Int32).Value = status;

                // Any count above zero gives true, so several matching entries under a directory
                // give the same result as one.
                isMember = (Convert.ToInt32(command.ExecuteScalar()) > 0);
            }

            return isMember;
        }
        #endregion IDataManager members

        void CreateDatabase()
        {
            SQLiteConnection.CreateFile(m_Path);
        }

        void CreateTables()
        {
            string sql = "CREATE TABLE Overlays (AppId TEXT(50) NOT NULL, Path TEXT(512) NOT NULL, Status INT NOT NULL, PRIMARY KEY (AppId, Path))";
            Execute(sql);
        }

        /// <summary>
        /// Only a positive result is cached; a missing table is looked up again on the next call.
        /// </summary>
        bool VerifyTable()
        {
            if (IsVerified)
            {
                return true;
            }

            bool tableExists = false;
            using (SQLiteCommand command = m_Connection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND tbl_name = 'Overlays'";

                // Exactly one matching row in sqlite_master means the table exists.
                tableExists = Convert.ToInt32(command.ExecuteScalar()) == 1;
            }

            IsVerified = tableExists;

            return tableExists;
        }

        /// <summary>
        /// Runs a statement that returns no rows on the open connection.
        /// </summary>
        void Execute(string sql)
        {
            using (SQLiteCommand command = m_Connection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }
    }
}
