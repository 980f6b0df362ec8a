/*
 * Adapts the ConduitBase contract to SQL Server: it creates one SqlConnection from the given
 * string and hands out commands, adapters, builders and bulk copiers bound to that single
 * connection. It also supplies SQL Server dialect fragments that callers splice into their own
 * statements: TOP placement, identity columns, guarded DROP statements, ROW_NUMBER paging and
 * multipart names. Each GetCommand overload and each bulk copier calls VerifyConnection before
 * binding to DbConnection.
 */
namespace Risk.Platform.DbAccess.Connections
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Threading;

    public class SqlServerConduit : ConduitBase
    {
        /// <summary>
        /// A connection string that cannot be used is logged rather than thrown, and DbConnection
        /// then keeps whatever value it had before.
        /// </summary>
        public SqlServerConduit(string connectionString)
        {
            try
            {
                ConnectionString = connectionString;
                DbConnection = new SqlConnection(ConnectionString);
            }
            catch (SqlException se)
            {
                Logger.Error(se, "Connection to SQLServer Database Error");
            }
            catch (Exception e)
            {
                Logger.Error(e, "Connection To SQLServer General Error");
            }
        }

        public override int GetThreadId()
        {
            return Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Builds a read-only adapter: only SelectCommand is set, and a command that is not a
        /// SqlCommand yields a null SelectCommand.
        /// </summary>
        public override DbDataAdapter GetSelectAdapter(IDbCommand selectCommand)
        {
            return new SqlDataAdapter
                {
                    DeleteCommand = null,
                    InsertCommand = null,
                    UpdateCommand = null,
                    SelectCommand = selectCommand as SqlCommand
                };
        }

        public override DbDataAdapter GetSelectAdapter(string sqlCmd)
        {
            return new SqlDataAdapter(sqlCmd, (SqlConnection)DbConnection);
        }

        public override DbCommandBuilder GetCommandBuilder(DbDataAdapter adp)
        {
            return new SqlCommandBuilder(adp as SqlDataAdapter);
        }

        public override DbCommand GetCommand()
        {
            VerifyConnection();
            return new SqlCommand { Connection = (SqlConnection)DbConnection };
        }

        public override DbCommand GetCommand(string cmdText)
        {
            VerifyConnection();
            return new SqlCommand { Connection = (SqlConnection)DbConnection, CommandText = cmdText };
        }

        public override DbCommand GetCommand(DbTransaction trans, string cmdText)
        {
            VerifyConnection();
            return new SqlCommand { Connection = (SqlConnection)DbConnection, CommandText = cmdText, Transaction = (SqlTransaction)trans };
        }

        public override long GetLastInsertedId(DbCommand executedCmd)
        {
            executedCmd.CommandText = "SELECT SCOPE_IDENTITY();";
            executedCmd.ExecuteNonQuery();
            var val = executedCmd.ExecuteScalar();

            return long.Parse(val.ToString());
        }

        /// <summary>
        /// OBJECT_ID with type N'U' returns NULL unless the name is an existing user table, and
        /// ExecuteScalar surfaces that NULL as DBNull. A null name is sent as DBNull and so also
        /// yields false. This overload runs inside the given transaction.
        /// </summary>
        public override bool TableExists(DbTransaction trans, string tableName)
        {
            var sqlCmd = "select OBJECT_ID (@tableName, N'U')";
            using (var command = GetCommand(trans, sqlCmd))
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = "@tableName";
                parameter.Value = (object)tableName ?? DBNull.Value;
                command.Parameters.Add(parameter);
                return command.ExecuteScalar() != DBNull.Value;
            }
        }

        public override bool TableExists(string tableName)
        {
            var sqlCmd = "select OBJECT_ID (@tableName, N'U')";
            using (var command = GetCommand(sqlCmd))
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = "@tableName";
                parameter.Value = (object)tableName ?? DBNull.Value;
                command.Parameters.Add(parameter);
                return command.ExecuteScalar() != DBNull.Value;
            }
        }

        public override string GetAutoIncrementPhrase()
        {
            return "INTEGER PRIMARY KEY IDENTITY";
        }

        /// <summary>
        /// Example: cols "id" and "sum(x) as total", table t, startRec 20 and maxRec 10 give SELECT
        /// id, total FROM (SELECT ROW_NUMBER() OVER (ORDER BY id ASC) AS Row, id, sum(x) as total
        /// FROM t) AS derivedWithRowNum WHERE Row &gt; 20 AND Row &lt;= 30, which is rows 21 to 30.
        /// The inner select keeps the full column text, while the outer select uses only the
        /// aliases.
        /// </summary>
        public override string GetPagedSqlStatment(IEnumerable<string> cols, string fromTable, string whereClause, int startRec, int maxRec)
        {
            var tidiedCols = RemoveAggregateSql(cols);
            // row_number not quite stable enough to survive index by itself
            var sql = " SELECT  " + tidiedCols + " FROM (SELECT ROW_NUMBER() OVER (ORDER BY " + GetRowIndexer(tidiedCols) + " ASC) AS Row, " + String.Join(", ", cols) + " FROM " + fromTable;

            // A null or whitespace-only filter adds no WHERE clause.
            if (whereClause != null && whereClause.Trim().Length > 0)
            {
                sql += " WHERE " + whereClause;
            }

            sql += " ) AS derivedWithRowNum WHERE  Row > " + startRec + " AND Row <= " + (startRec + maxRec);

            return sql;
        }

        /// <summary>
        /// Orders by the first outer column; a bare * has no usable name, so id is assumed instead.
        /// </summary>
        private static string GetRowIndexer(string cols)
        {
            var spl = cols.Split(',');

            var leftColA = spl.First();

            var res = "id";

            if (leftColA.Trim() != "*")
            {
                res = leftColA;
            }

            return res;
        }

        /// <summary>
        /// Keeps only the text after the first " as " in each column, matched case-insensitively,
        /// so "SUM(x) AS total" becomes "total". This lets the outer query refer to the derived
        /// table's aliases.
        /// </summary>
        private static string RemoveAggregateSql(IEnumerable<string> cols)
        {
            var ls = cols.Select(colDesc => new { colDesc, inx = colDesc.IndexOf(" as ", StringComparison.InvariantCultureIgnoreCase) })
                                    .Select(a => a.inx != -1 ? a.colDesc.Substring(a.inx + 4) : a.colDesc).ToList();
            return String.Join(", ", ls);
        }

        /// <summary>
        /// SQL Server places its row limit straight after SELECT, so the post phrase is empty; a
        /// limit of 5 gives TOP 5.
        /// </summary>
        public override string GetPreTopPhrase(int limit)
        {
            return "TOP " + limit;
        }

        public override string GetPostTopPhrase(int limit)
        {
            return string.Empty;
        }

        public override string GetNullForAutoInc()
        {
            return string.Empty;
        }

        /// <summary>
        /// Bulk copies take a table lock; this overload runs outside any transaction, while the
        /// next one joins the given transaction.
        /// </summary>
        public SqlBulkCopy GetBulkCopier()
        {
            VerifyConnection();
            return new SqlBulkCopy((SqlConnection)DbConnection, SqlBulkCopyOptions.TableLock, null);
        }

        public SqlBulkCopy GetBulkCopier(DbTransaction trans)
        {
            VerifyConnection();
            return new SqlBulkCopy((SqlConnection)DbConnection, SqlBulkCopyOptions.TableLock, (SqlTransaction)trans);
        }

        /// <summary>
        /// The OBJECT_ID guard makes the drop do nothing when the table is absent. The trailing ";
        /// " lets several of these statements be concatenated into one batch.
        /// </summary>
        public override string DropTableSql(string tableName)
        {
            return "if OBJECT_ID('" + tableName + "', 'U') is not null DROP TABLE " + tableName + "; ";
        }

        public override string DropViewSql(string viewName)
        {
            return "if OBJECT_ID('" + viewName + "', 'V') is not null DROP VIEW " + viewName + "; ";
        }

        /// <summary>
        /// Example: ("Risk", "dbo", "Loss") gives Risk.dbo.Loss, while a null or empty schema gives
        /// Risk..Loss so that SQL Server applies the default schema. Any ".." inside the database
        /// or table name is removed first.
        /// </summary>
        public override string MakeMultipartIdentifier(string db, string dbo, string tablename)
        {
            db = db.Replace("..", "");
            tablename = tablename.Replace("..", "");
            if (string.IsNullOrEmpty(dbo))
            {
                return db + ".." + tablename;
            }
            
            dbo = dbo.Replace("..", "");
            if (string.IsNullOrEmpty(dbo))
            {
                dbo = "..";
            }

            return string.Join(".", db, dbo, tablename);
        }
    }
}
