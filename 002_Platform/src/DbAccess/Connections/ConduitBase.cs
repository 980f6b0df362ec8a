/*
 * Base of every database or flat-file conduit. Subclasses supply the connection and their
 * dialect's SQL phrases, while this class opens the connection on demand and begins transactions
 * on it. The flat-file conduits leave DbConnection null, answer TableExists with false and throw
 * for all SQL.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using NLog;

namespace Risk.Platform.DbAccess.Connections
{
    /// <summary>
    /// One connection to a database or a flat file, with the SQL dialect of its brand.
    /// The connection is opened on first use and may be closed and reopened.
    /// </summary>
    public abstract class ConduitBase
    {
        protected static readonly Logger Logger = LogManager.GetLogger("Conduit");

        public string ConnectionString { get; protected set; }

        public DbConnection DbConnection { get; protected set; }

        /// <summary>
        /// Any state but Open, including Broken, is closed first, since a broken connection must be
        /// closed before it can be opened again. DbConnection must be set.
        /// </summary>
        protected void VerifyConnection()
        {
            if (DbConnection.State == ConnectionState.Open) return;
            DbConnection.Close();
            DbConnection.Open();
        }

        /// <summary>
        /// The base ignores overwrite and only makes sure the connection is open.
        /// </summary>
        public virtual void Open(bool overwrite)
        {
            VerifyConnection();
        }

        public virtual void Close()
        {
            // The null-conditional call means that closing a conduit without a connection does
            // nothing.
            DbConnection?.Close();
        }

        public virtual DbTransaction GetTransaction()
        {
            VerifyConnection();
            // The caller owns the returned transaction and must commit or roll it back.
            return DbConnection.BeginTransaction();
        }

        public virtual bool CanAddBatchSize()
        {
            return true;
        }

        public string MakeMultipartIdentifier(string db, string tablename)
        {
            // Passes a null schema part, leaving the brand's overload to form the name.
            return MakeMultipartIdentifier(db, null, tablename);
        }

        public abstract int GetThreadId();
        public abstract DbDataAdapter GetSelectAdapter(IDbCommand selectCommand);
        public abstract DbDataAdapter GetSelectAdapter(string sqlCmd);
        public abstract DbCommandBuilder GetCommandBuilder(DbDataAdapter adp);
        public abstract DbCommand GetCommand();
        public abstract DbCommand GetCommand(string cmdText);
        public abstract DbCommand GetCommand(DbTransaction trans, string cmdText);
        public abstract long GetLastInsertedId(DbCommand executedCmd);
        public abstract bool TableExists(DbTransaction trans, string tableName);
        public abstract bool TableExists(string tableName);
        public abstract string GetAutoIncrementPhrase();
        public abstract string GetPagedSqlStatment(IEnumerable<string> cols, string fromTable, string whereClause, int startRec, int maxRec);
        public abstract string GetPreTopPhrase(int limit);
        public abstract string GetPostTopPhrase(int limit);
        public abstract string GetNullForAutoInc();
        public abstract string DropTableSql(string tableName);
        public abstract string DropViewSql(string viewName);
        public abstract string MakeMultipartIdentifier(string db, string dbo, string tablename);
    }
}
