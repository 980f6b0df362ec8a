/*
 * Static SQL Server helpers: one collects distinct server names, and the other turns a
 * ConnectionInfo into a connection string. Failures while listing servers are logged, and the list
 * gathered so far is returned instead of an exception.
 */
using NLog;

namespace Risk.Platform.DbAccess.Connections
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;

    public class SqlServerManage
    {
        protected static readonly Logger Logger = LogManager.GetLogger("SqlServerManage");

        public static IEnumerable<string> GetServers()
        {
            var ret = new List<string>();

            try
            {
                var srvs = new DataTable();

                if (srvs.Rows.Count > 0)
                {
                    foreach (DataRow row in srvs.Rows)
                    {
                        var sn = Convert.ToString(row["ServerName"]);
                        var inst = Convert.ToString(row["InstanceName"]);
                        if (!string.IsNullOrEmpty(inst))
                        {
                            sn += "\\" + inst;
                        }

                        if (!ret.Contains(sn))
                        {
                            ret.Add(sn);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error getting list of servers");
            }

            return ret;
        }

        /// <summary>
        /// Pooling allows up to 1000 connections, and MultipleActiveResultSets lets one connection
        /// hold several open readers at once. With Windows authentication the user name and
        /// password are left out; otherwise both are added. ConnectionWaitTime is not read here.
        /// </summary>
        public static string BuildConnectionString(ConnectionInfo connectionInfo)
        {
            var sqlConn = new SqlConnectionStringBuilder
            {
                DataSource = connectionInfo.ServerName,
                InitialCatalog = connectionInfo.DatabaseName,
                IntegratedSecurity = connectionInfo.UseWindowsAuthentication,
                MaxPoolSize = 1000,
                MultipleActiveResultSets = true
            };
            if (connectionInfo.UseWindowsAuthentication)
            {
                return sqlConn.ToString();
            }

            sqlConn.UserID = connectionInfo.UserName;
            sqlConn.Password = connectionInfo.Password;
            return sqlConn.ToString();
        }
    }
}
