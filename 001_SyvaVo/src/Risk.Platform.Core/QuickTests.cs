/*
 * Two manual routines exercise database access. The first builds a SQLite conduit from a file
 * connection string and asks DbVersion to create a database named userdb. The second opens a SQL
 * Server connection and prints every currency value stored in base_currency to the console.
 */
namespace Risk.Platform.Core {
    using Risk.Platform.DbAccess.Accessors;
    using System;
    using System.Data.SqlClient;

    /// <summary>
    /// Quick tests.
    /// </summary>
    static class QuickTests {

        /// <summary>
        /// Simple test.
        /// </summary>
        public static void SimpleTest()
        {
            var connectionString = String.Format(@"Data Source=C:\Users\devuser\Devs\tmp\userdb.db;Version=3;");
            var dbversion = new DbVersion(new Risk.Platform.DbAccess.Connections.ConduitService
                                    (Risk.Platform.DbAccess.Connections.EnumDbBrand.Sqlite, connectionString).GetConduit());
            var create = dbversion.CreateDatabase("userdb");
        }

        public static void TestSQL() {

            // The builder joins server, login and catalog into one connection string and escapes
            // the values as needed.
            var builder = new SqlConnectionStringBuilder();
            builder.DataSource = "203.0.113.10";
            builder.UserID = "dbuser";
            builder.Password = "<password>";
            builder.InitialCatalog = "userdb_v2_6_oasislmf";

            using (SqlConnection connection = new SqlConnection(
                       builder.ConnectionString))
            {
                String sql = "SELECT * FROM base_currency";

                connection.Open();
                using (SqlCommand command = new SqlCommand(sql, connection))
                {
                    SqlDataReader reader = command.ExecuteReader();
                    // Each Read moves the reader forward one row and returns false after the last
                    // row, which ends the loop.
                    while (reader.Read())
                    {
                        // The name indexer returns the column value as an object, which is written
                        // out in its string form.
                        Console.WriteLine(reader["currency"]);
                    }
                }
                connection.Close();
            }
        }

    }
}
