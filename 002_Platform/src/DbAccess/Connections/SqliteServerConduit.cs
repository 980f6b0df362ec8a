/*
 * Puts a System.Data.SQLite connection behind the conduit interface: the command and adapter
 * factories build SQLite objects on the one connection, and the other members return
 * SQLite-dialect SQL pieces for paging, row limits, auto-increment keys and drops. Each GetCommand
 * overload calls VerifyConnection before building its command. TableExists looks the name up in
 * sqlite_master, and MakeMultipartIdentifier drops any database qualifier.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Threading;

namespace Risk.Platform.DbAccess.Connections
{
    /// <summary>
    /// Conduit to a SQLite database file (System.Data.SQLite). Each conduit is connected to the one database
    /// it queries, so table names are not qualified with a database name.
    /// </summary>
    public class SqliteServerConduit : ConduitBase
    {
        public SqliteServerConduit(string connectionString)
        {
            ConnectionString = connectionString;
            // The connection is only created here, not opened.
            DbConnection = new SQLiteConnection(ConnectionString);
        }

        /// <summary>
        /// The full path of the database file, as given in the connection string.
        /// </summary>
        public string GetDataSource()
        {
            // The builder parses the connection string, and DataSource returns the file path as it
            // was given.
            return new SQLiteConnectionStringBuilder(ConnectionString).DataSource;
        }

        public override int GetThreadId()
        {
            // The managed id of whichever thread calls this.
            return Thread.CurrentThread.ManagedThreadId;
        }

        public override DbDataAdapter GetSelectAdapter(IDbCommand selectCommand)
        {
            // The command must be a SQLiteCommand; for any other kind, the as cast passes null.
            return new SQLiteDataAdapter(selectCommand as SQLiteCommand);
        }

        public override DbDataAdapter GetSelectAdapter(string sqlCmd)
        {
            return new SQLiteDataAdapter(sqlCmd, (SQLiteConnection)DbConnection);
        }

        public override DbCommandBuilder GetCommandBuilder(DbDataAdapter adp)
        {
            return new SQLiteCommandBuilder(adp as SQLiteDataAdapter);
        }

        public override DbCommand GetCommand()
        {
            VerifyConnection();
            return new SQLiteCommand((SQLiteConnection)DbConnection);
        }

        public override DbCommand GetCommand(string cmdText)
        {
            VerifyConnection();
            return new SQLiteCommand(cmdText, (SQLiteConnection)DbConnection);
        }

        public override DbCommand GetCommand(DbTransaction trans, string cmdText)
        {
            VerifyConnection();
            return new SQLiteCommand(cmdText, (SQLiteConnection)DbConnection, (SQLiteTransaction)trans);
        }

        public override long GetLastInsertedId(DbCommand executedCmd)
        {
            // The executed command's text is overwritten and the command is run again, because
            // last_insert_rowid is kept per connection and has to be read on the same connection
            // that did the insert.
            executedCmd.CommandText = "SELECT last_insert_rowid();";
            return Convert.ToInt64(executedCmd.ExecuteScalar());
        }

        public override bool TableExists(DbTransaction trans, string tableName)
        {
            // COLLATE NOCASE matches the name regardless of case, and type = 'table' leaves views
            // out; the name is bound as a parameter, not spliced into the text.
            var sqlCmd = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = @tableName COLLATE NOCASE";
            using (var command = GetCommand(trans, sqlCmd))
            {
                command.Parameters.Add(new SQLiteParameter("@tableName", tableName));
                return Convert.ToInt64(command.ExecuteScalar()) > 0;
            }
        }

        public override bool TableExists(string tableName)
        {
            // The same lookup, with no transaction passed.
            return TableExists(null, tableName);
        }

        public override bool CanAddBatchSize()
        {
            return false;
        }

        public override string GetAutoIncrementPhrase()
        {
            // AUTOINCREMENT is accepted only on an INTEGER PRIMARY KEY column, which is the
            // table's rowid.
            return "INTEGER PRIMARY KEY AUTOINCREMENT";
        }

        public override string GetPagedSqlStatment(IEnumerable<string> cols, string fromTable, string whereClause, int startRec, int maxRec)
        {
            // For cols a and b, table t, where "x > 1", startRec 20 and maxRec 10, this gives
            // "SELECT a, b FROM t WHERE x > 1 LIMIT 10 OFFSET 20"; names are inserted unquoted.
            var sql = "SELECT " + String.Join(", ", cols) + " FROM " + fromTable;

            if (whereClause != null && whereClause.Trim().Length > 0)
            {
                sql += " WHERE " + whereClause;
            }

            return sql + " LIMIT " + maxRec + " OFFSET " + startRec;
        }

        public override string GetPreTopPhrase(int limit)
        {
            // SQLite has no TOP keyword, so nothing goes before the column list; GetPostTopPhrase
            // supplies the limit instead.
            return string.Empty;
        }

        public override string GetPostTopPhrase(int limit)
        {
            return " LIMIT " + limit;
        }

        public override string GetNullForAutoInc()
        {
            // Inserting NULL into an INTEGER PRIMARY KEY column makes SQLite assign the next key.
            return "NULL";
        }

        public override string DropTableSql(string tableName)
        {
            // IF EXISTS avoids an error when the table is missing, and the trailing "; " lets
            // several drops be joined into one batch.
            return "DROP TABLE IF EXISTS " + tableName + "; ";
        }

        public override string DropViewSql(string viewName)
        {
            return "DROP VIEW IF EXISTS " + viewName + "; ";
        }

        public override string MakeMultipartIdentifier(string db, string dbo, string tablename)
        {
            // The database and schema parts are ignored.
            return tablename;
        }
    }
}
