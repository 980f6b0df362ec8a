/*
 * Settings bag that SqlServerManage.BuildConnectionString reads to produce a SQL Server connection
 * string.
 */
namespace Risk.Platform.DbAccess.Connections
{
    public class ConnectionInfo
    {
        public string ServerName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string DatabaseName { get; set; }
        public bool UseWindowsAuthentication { get; set; }

        public int ConnectionWaitTime { get; set; }
    }
}
