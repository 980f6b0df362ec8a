/*
 * Checks and prepares SQL Server databases. It reads the version stored in a database's info table
 * and compares it with the required version from Settings. It probes create permission and
 * read/write privileges, lists tables to recognise user and peril databases, and creates a new
 * user database through an Entity Framework context followed by a scripted setup. Every query goes
 * through the single ConduitBase passed in, which Dispose closes. Most probes log database errors
 * and return false or fallback text instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using NLog;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.EFModel;
using Risk.Platform.Logic;
using Risk.Platform.Standard;

namespace Risk.Platform.DbAccess.Accessors
{
    public class DbVersion : IDisposable
    {
        protected static readonly Logger Logger = LogManager.GetLogger("DbVersion");

        public DbVersion(ConduitBase connection)
        {
            _dbConn = connection;
        }

        private readonly ConduitBase _dbConn;

        public void Dispose()
        {
            _dbConn.Close();
        }

        /// <summary>
        /// Qualifies the info table by database: "" gives "info", "dbX" gives "dbX..info", and
        /// "dbX.." also gives "dbX..info". A name of exactly ".." returns "not installed", and a
        /// missing table returns "unknown".
        /// </summary>
        public string GetDatabaseVersion(string dbName = "")
        {
            var info = "info";
            if (dbName != "")
            {
                if (dbName.EndsWith(".."))
                    info = dbName + info;
                else
                    info = dbName + ".." + info;
            }

            if (dbName == "..") return "not installed";
            if (!_dbConn.TableExists(null, info)) return "unknown";

            // Reads the version from the row with the highest ID, the most recently inserted entry
            // if IDs increase.
            var sql = "SELECT version FROM " + info + " WHERE ID = (SELECT MAX(ID) " +
                      " FROM " + info + ")";

            var dbcmd = _dbConn.GetCommand(sql);

            // An empty info table makes MAX(ID) null, so no row matches, ExecuteScalar returns
            // null and the result is "0".
            return dbcmd.ExecuteScalar()?.ToString() ?? "0";
        }

        /// <summary>
        /// Three cases: an empty name checks the connection's own database as a user database;
        /// isUserDb checks the named database against the user version; anything else is compared
        /// with the peril version for the country and supplemental peril.
        /// </summary>
        public bool IsDatabaseVersionOk(string dbName = "", bool isUserDb = false, 
            string countryCode = "au", EnumPeril supplementalPeril = EnumPeril.Undefined)
        {
            // Both user cases also require base_currency, looked up unqualified on the current
            // connection rather than in dbName.
            if (dbName == string.Empty) 
                return (GetRequiredUserDatabaseVersion() == GetDatabaseVersion("")) &&
                       _dbConn.TableExists(null, "base_currency");
            if (isUserDb)
                return (GetRequiredUserDatabaseVersion() == GetDatabaseVersion(dbName)) && 
                       _dbConn.TableExists(null, "base_currency");
            return (GetRequiredPerilsDatabaseVersion(countryCode, supplementalPeril) == GetDatabaseVersion(dbName));
        }

        /// <summary>
        /// Builds a Settings key from the country or peril. For example, countryCode "au" with no
        /// supplemental peril reads "SupportedauPerilDatabaseVersion", while a supplemental peril
        /// uses its upper-cased model name instead.
        /// </summary>
        public string GetRequiredPerilsDatabaseVersion(string countryCode, EnumPeril supplementalPeril = EnumPeril.Undefined)
        {
            if (supplementalPeril != EnumPeril.Undefined)
            {
                return Settings.Default["Supported" +
                                        PerilHelper.GetPerilModelName(supplementalPeril, countryCode).ToUpper() + 
                                        "PerilDatabaseVersion"].ToString();
            }
            else
            {
                return Settings.Default["Supported" + countryCode + "PerilDatabaseVersion"].ToString();
            }
        }

        public string GetRequiredUserDatabaseVersion()
        {
            return Settings.Default.SupportedUserDatabaseVersion;
        }

        /// <summary>
        /// has_perms_by_name returns 1 or 0 for CREATE ANY DATABASE, converted to a bool. A
        /// DbException is logged and reported as false.
        /// </summary>
        public bool CanCreateDatabase()
        {
            try
            {
                object t;
                using (var command = _dbConn.GetCommand("SELECT has_perms_by_name(null, null, 'CREATE ANY DATABASE');"))
                {
                    t = command.ExecuteScalar();
                }
                return Convert.ToBoolean(t);
            }
            catch (DbException err)
            {
                Logger.Error(err, "This user cannot create databases");
                return false;
            }
        }

        /// <summary>
        /// A null scalar, meaning no match, converts to 0 and gives false. Any exception is logged
        /// and also gives false.
        /// </summary>
        public bool DatabaseExists(string dbName)
        {
            try
            {
                string sql = "SELECT database_id FROM sys.databases WHERE Name = @name";
                var command = _dbConn.GetCommand(sql);
                var parameter = command.CreateParameter();
                parameter.ParameterName = "@name";
                parameter.Value = dbName ?? string.Empty;
                command.Parameters.Add(parameter);
                long id = Convert.ToInt32(command.ExecuteScalar());
                return id > 0;
            }
            catch (Exception err)
            {
                Logger.Error(err, "Database : " + dbName + " does not exist.");
                return false;
            }
        }

        /// <summary>
        /// Only DbException is caught here; other exceptions from the context or setup script reach
        /// the caller.
        /// </summary>
        public bool CreateDatabase(string dbName)
        {
            try
            {
                return CreateNewUserDatabase(dbName);
            }
            catch (DbException err)
            {
                Logger.Error(err, "The database could not be created");
                return false;
            }
        }

        /// <summary>
        /// Creates, writes, updates, deletes and drops a scratch table in one transaction. Success
        /// means the login holds all these rights, and the final drop leaves nothing behind. If any
        /// step throws, disposing the uncommitted transaction rolls back the earlier steps.
        /// </summary>
        public bool IsPrivilegesOk()
        {
            try
            {
                using (var trans = _dbConn.GetTransaction())
                {
                    var sql = "CREATE TABLE test_table (testCol VARCHAR(15), testCol2 VARCHAR(15));";
                    var dbcmd = _dbConn.GetCommand(sql);
                    dbcmd.Transaction = trans;
                    dbcmd.ExecuteNonQuery();

                    sql = "INSERT INTO test_table(testCol, testCol2) VALUES ('t1', 't2') ;";
                    dbcmd = _dbConn.GetCommand(sql);
                    dbcmd.Transaction = trans;
                    dbcmd.ExecuteNonQuery();

                    sql = "UPDATE test_table set testCol = 't3', testCol2 = 't4'";
                    dbcmd = _dbConn.GetCommand(sql);
                    dbcmd.Transaction = trans;
                    dbcmd.ExecuteNonQuery();

                    sql = "DELETE FROM test_table WHERE testCol = 't3'";
                    dbcmd = _dbConn.GetCommand(sql);
                    dbcmd.Transaction = trans;
                    dbcmd.ExecuteNonQuery();

                    sql = "DROP TABLE test_table";
                    dbcmd = _dbConn.GetCommand(sql);
                    dbcmd.Transaction = trans;
                    dbcmd.ExecuteNonQuery();

                    trans.Commit();

                    return true;
                }
            }
            catch (DbException err)
            {
                Logger.Error(err, "Insufficient Privileges for Database");
                return false;
            }

        }

        /// <summary>
        /// A database counts as a user database only when all six tables exist as base tables;
        /// views with those names do not count.
        /// </summary>
        public bool IsUserDatabase(string dbName)
        {
            var requiredTables = new List<string>();
            requiredTables.Add("folders");
            requiredTables.Add("portfolio");
            requiredTables.Add("portfolio_packs");
            requiredTables.Add("result");
            requiredTables.Add("result_packs");
            requiredTables.Add("result_parts");
            var tableList = DatabaseTableList(dbName).Where(t => t.IsTable).Select(t => t.TableName);

            return requiredTables.All(t => tableList.Contains(t));
        }

        /// <summary>
        /// EnsureCreated returns true only when it created the database, so an existing database
        /// returns false without running any script.
        /// </summary>
        internal bool CreateNewUserDatabase(string dbName)
        {
            if (CreateDbContext(dbName).Database.EnsureCreated())
            {
                // The script is split on lines holding only GO, case-insensitive, because GO is a
                // batch separator and not SQL. Blank chunks are skipped. The first batches set
                // simple recovery and switch to the new database.
                foreach (var commandString in Regex.Split("ALTER DATABASE " + dbName + " SET RECOVERY SIMPLE\r\n" +
                                                          "GO\r\n" +
                                                          "USE " + dbName + "\r\n" +
                                                          "GO\r\n" +
                                                          Resource.entity_table_initialisation,
                                                          @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)
                                                        .Where(commandString => commandString.Trim() != ""))
                {
                    // All batches run on the same connection, so the USE batch sets the database
                    // that the later initialisation batches run in.
                    _dbConn.GetCommand(commandString).ExecuteNonQuery();
                }
                return true;
            }
            return false;
        }

        private DbContext CreateDbContext(string dbName)
        {
            // The context gets the conduit's connection string with InitialCatalog replaced by
            // dbName.
            return new MultiPerilEntities(new System.Data.SqlClient.SqlConnectionStringBuilder(_dbConn.ConnectionString)
            { InitialCatalog = dbName }.ToString());
        }

        public System.Collections.Generic.IEnumerable<SqlTableInfo> DatabaseTableList(string dbName)
        {
            var result = new System.Collections.Generic.List<SqlTableInfo>();

            // The name is bracket-quoted with ] doubled, so "my]db" becomes "[my]]db]" and null
            // becomes "[]". Rows come ordered by type and then name.
            var sql = "select * from [" + (dbName ?? string.Empty).Replace("]", "]]") + "]." +
                      "INFORMATION_SCHEMA.Tables where TABLE_TYPE = 'BASE TABLE' or TABLE_TYPE = 'VIEW' order by TABLE_TYPE, TABLE_NAME";
            using (var command = _dbConn.GetCommand(sql))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    result.Add(new SqlTableInfo
                    {
                        TableName = Convert.ToString(reader["TABLE_NAME"]),
                        IsTable = Convert.ToString(reader["TABLE_TYPE"]) == "BASE TABLE",
                        IsView = Convert.ToString(reader["TABLE_TYPE"]) == "VIEW",
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// The substrings in expectedDb choose which marker tables must exist, and the first rule
        /// satisfied returns true. For example, a name containing "dbNZ" needs both rf_address and
        /// beehive. When no rule is satisfied, the result is false.
        /// </summary>
        public bool CheckPerilDatabase(string dbName, string expectedDb)
        {
            var tableList = DatabaseTableList(dbName).Where(t => t.IsTable).Select(t => t.TableName).ToList();

            if (expectedDb.Contains("dbAUS") && tableList.Contains("rf_address") && 
                                                tableList.Contains("ica_zone_to_state"))
            {
                return true;
            }

            if (expectedDb.Contains("dbNZ") &&
                tableList.Contains("rf_address") && tableList.Contains("beehive"))
            {
                return true;
            }

            if (expectedDb.Contains("HAILAUS") &&
                tableList.Contains("hailaus_info_50k"))
            {
                return true;
            }

            if (expectedDb.Contains("QUAKEAUS") &&
                tableList.Contains("quakeaus_info_50k"))
            {
                return true;
            }

            if (expectedDb.Contains("CYCLAUS") &&
                tableList.Contains("cyclaus_info_50k"))
            {
                return true;
            }

            if (expectedDb.Contains("FIREAUS") &&
                tableList.Contains("fireaus_info_50k"))
            {
                return true;
            }

            return false;
        }

        public string GetSqlServerVersion()
        {
            using (var cmd = _dbConn.GetCommand("select @@version"))
            {
                return Convert.ToString(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Each result row adds the core count and the memory, divided twice by 1024 to turn
        /// kilobytes into gigabytes; for example, 16777216 kb gives 16. On any error, the logged
        /// reason is a missing VIEW SERVER STATE privilege, and fallback text is appended instead.
        /// </summary>
        public string GetSqlServerMachineSpecs()
        {
            string sql = "SELECT cpu_count, physical_memory_kb FROM sys.dm_os_sys_info";

            string specs = string.Empty;
            try
            {
                using (var cmd = _dbConn.GetCommand(sql))
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            specs += "Logical core count: " + reader["cpu_count"] + ", ";
                            specs += "Physical Installed RAM: " +
                                    (Convert.ToInt32(reader["physical_memory_kb"]) / 1024.0) / 1024.0;
                        }
                    }
                }
            }
            catch (Exception err)
            {
                Logger.Error(err, "This user does not have privileges to query server machine specs (VIEW SERVER STATE)");
                specs += "Unknown SQL server specs";
            }

            return specs;
        }
    }

    /// <summary>
    /// One row of INFORMATION_SCHEMA.Tables. The listing query returns only base tables and views,
    /// so exactly one of IsTable and IsView is true.
    /// </summary>
    public class SqlTableInfo
    {
        public string TableName { get; set; }
        public bool IsTable { get; set; }
        public bool IsView { get; set; }
    }
}
