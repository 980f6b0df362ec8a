using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Threading;

namespace Risk.Platform.DbAccess.Connections
{
    /// <summary>
    /// Conduit to a flat file; its connection string is the file path. It has no DbConnection
    /// (DbConnection is null): it answers TableExists with false and refuses SQL.
    /// </summary>
    public abstract class FileConduit : ConduitBase
    {
        /// <summary>
        /// The directory is created on the first request, once per process, and Lazy makes that
        /// thread-safe.
        /// </summary>
        private static readonly Lazy<string> TempDir = new Lazy<string>(CreateTempDir);

        protected FileConduit(string filePath)
        {
            ConnectionString = filePath;
        }

        /// <summary>
        /// A directory for partial result files, created once and the same for the whole process,
        /// so that concurrent processes do not share their partial files.
        /// </summary>
        public static string GetTempDir()
        {
            return TempDir.Value;
        }

        private static string CreateTempDir()
        {
            // The directory is uniquely named under the system temp path and starts with the
            // prefix.
            var dir = Directory.CreateTempSubdirectory("risk-platform-").FullName;
            // removed at exit when empty; leftover partial files stay for inspection
            AppDomain.CurrentDomain.ProcessExit += (sender, args) =>
            {
                // The delete is not recursive, so it throws IOException when files remain. That is
                // ignored, and the directory stays.
                try { Directory.Delete(dir); } catch (IOException) { }
            };
            return dir;
        }

        /// <summary>
        /// Every SQL member throws this, naming the file path.
        /// </summary>
        private NotSupportedException NoSql()
        {
            return new NotSupportedException("No SQL on the flat file " + ConnectionString);
        }

        public override int GetThreadId()
        {
            // There is no connection to ask, so this returns the calling managed thread.
            return Thread.CurrentThread.ManagedThreadId;
        }

        public override bool TableExists(DbTransaction trans, string tableName)
        {
            // No file holds tables, so this is always false, whatever the name or transaction.
            return false;
        }

        public override bool TableExists(string tableName)
        {
            return false;
        }

        public override DbDataAdapter GetSelectAdapter(IDbCommand selectCommand)
        {
            throw NoSql();
        }

        public override DbDataAdapter GetSelectAdapter(string sqlCmd)
        {
            throw NoSql();
        }

        public override DbCommandBuilder GetCommandBuilder(DbDataAdapter adp)
        {
            throw NoSql();
        }

        public override DbCommand GetCommand()
        {
            throw NoSql();
        }

        public override DbCommand GetCommand(string cmdText)
        {
            throw NoSql();
        }

        public override DbCommand GetCommand(DbTransaction trans, string cmdText)
        {
            throw NoSql();
        }

        public override long GetLastInsertedId(DbCommand executedCmd)
        {
            throw NoSql();
        }

        public override string GetAutoIncrementPhrase()
        {
            throw NoSql();
        }

        public override string GetPagedSqlStatment(IEnumerable<string> cols, string fromTable, string whereClause, int startRec, int maxRec)
        {
            throw NoSql();
        }

        public override string GetPreTopPhrase(int limit)
        {
            throw NoSql();
        }

        public override string GetPostTopPhrase(int limit)
        {
            throw NoSql();
        }

        public override string GetNullForAutoInc()
        {
            throw NoSql();
        }

        public override string DropTableSql(string tableName)
        {
            throw NoSql();
        }

        public override string DropViewSql(string viewName)
        {
            throw NoSql();
        }

        public override string MakeMultipartIdentifier(string db, string dbo, string tablename)
        {
            throw NoSql();
        }
    }
}
