using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using System.Transactions;
using Mellera.Sync.Common.Helpers;

namespace Mellera.Sync.Common.Utils
{
    /// <summary>
    /// Hands out open connections to setting.db that callers use without disposing. Inside a
    /// TransactionScope every call gets the same connection, enlisted in that transaction and
    /// closed when it ends; outside one, each thread keeps a connection of its own.
    /// </summary>
    public static class ConnectionManager
    {
        private static readonly object m_Lock = new object();
        private static readonly List<SQLiteConnection> m_Connections = new List<SQLiteConnection>();
        private static readonly Dictionary<string, SQLiteConnection> m_TransactionConnections = new Dictionary<string, SQLiteConnection>();
        private static readonly ThreadLocal<SQLiteConnection> m_ThreadConnection = new ThreadLocal<SQLiteConnection>();

        public static string GetDatabasePath()
        {
            return Path.Combine(ApplicationHelper.GetLocalAppDataDirectory(), "setting.db");
        }

        public static SQLiteConnection GetConnection()
        {
            SQLiteConnection connection;
            var transaction = Transaction.Current;
            if (transaction == null)
            {
                // A connection closed by CloseAllConections is no longer in the list.
                connection = m_ThreadConnection.Value;
                lock (m_Lock)
                {
                    if (connection != null && m_Connections.Contains(connection))
                        return connection;
                }
                connection = Open();
                m_ThreadConnection.Value = connection;
                return connection;
            }

            var id = transaction.TransactionInformation.LocalIdentifier;
            lock (m_Lock)
            {
                if (m_TransactionConnections.TryGetValue(id, out connection))
                    return connection;
            }
            // Open enlists the connection in Transaction.Current, which is this transaction; it may
            // wait for another transaction's write, so no lock is held meanwhile.
            connection = Open();
            lock (m_Lock)
            {
                m_TransactionConnections.Add(id, connection);
            }
            transaction.TransactionCompleted += (sender, e) => Close(id);
            return connection;
        }

        /// <summary>
        /// Closes every connection handed out, so the database file can be deleted.
        /// </summary>
        public static void CloseAllConections()
        {
            lock (m_Lock)
            {
                m_Connections.ForEach(c => c.Dispose());
                m_Connections.Clear();
                m_TransactionConnections.Clear();
            }
            SQLiteConnection.ClearAllPools();
        }

        private static SQLiteConnection Open()
        {
            var connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = GetDatabasePath(), Enlist = true }.ToString());
            connection.Open();
            lock (m_Lock)
            {
                m_Connections.Add(connection);
            }
            return connection;
        }

        private static void Close(string transactionId)
        {
            lock (m_Lock)
            {
                SQLiteConnection connection;
                if (m_TransactionConnections.TryGetValue(transactionId, out connection))
                {
                    m_TransactionConnections.Remove(transactionId);
                    m_Connections.Remove(connection);
                    connection.Dispose();
                }
            }
        }
    }
}
