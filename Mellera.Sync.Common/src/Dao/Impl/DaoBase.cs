/*
 * Shared base for SQLite table classes. Each subclass names its table and supplies the CREATE
 * statement, and ValidateTable creates the table if DaoHelper reports it missing. The check runs
 * once per instance, and later calls return at once. The command runs on the connection from
 * ConnectionManager.
 */
using log4net;
using System.Data;
using System.Data.SQLite;
using System.Reflection;
using System.Transactions;
using Mellera.Sync.Common.Entities;
using Mellera.Sync.Common.Helpers;
using Mellera.Sync.Common.Utils;
using System.Linq.Expressions;
using System.Data.Common;

namespace Mellera.Sync.Common.Dao.Impl
{
    public abstract class DaoBase : IDaoBase
    {
        #region Logger
        /// <summary>
        /// Protected and static, so all subclasses log through one logger named after DaoBase.
        /// </summary>
        protected static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        /// <summary>
        /// Set per instance, not per table, so each new instance of the same DAO repeats the
        /// existence check once.
        /// </summary>
        private bool m_IsValidated;

        protected abstract string Tablename { get; }
        protected abstract string CreateTableStatement { get; }

        public virtual void ValidateTable()
        {
            if (m_IsValidated)
            {
                return;
            }

            // RequiresNew keeps the check and the create apart from any transaction the caller has
            // open.
            using (TransactionScope ts = new TransactionScope(TransactionScopeOption.RequiresNew))
            {
                if (!DaoHelper.TableExists(Tablename))
                {
                    using (SQLiteCommand command = ConnectionManager.GetConnection().CreateCommand())
                    {
                        command.CommandType = CommandType.Text;
                        command.CommandText = CreateTableStatement;

                        command.ExecuteNonQuery();

                        // Completion is reached only when the table was created. When it already
                        // exists, the scope ends without completing, and nothing was written.
                        ts.Complete();
                    }
                }
            }

            // Set only after the scope ends without an exception. If the create throws, the flag
            // stays false and the next call tries again.
            m_IsValidated = true;
        }
    }
}
