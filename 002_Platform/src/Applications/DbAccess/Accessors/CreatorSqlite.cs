using System.Data.Common;
using NLog;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Accessors
{
    internal class CreatorSqlite : Creator
    {
        #region Ctor

        public CreatorSqlite(ConduitBase dbConnection)
            : base(dbConnection)
        {
        }

        #endregion

        #region Private methods

        internal override void CreateLocIdSummaryFromRaw(DbTransaction trans, string lossTable, string exposureTable)
        {
            var tableName = TableNameConversions.LossToSummaryTableName(lossTable, EnumResolution.LocId);

            var createTableSql =
                "CREATE TABLE " + tableName + 
                " ( reg_id INTEGER NOT NULL, event_id INTEGER NOT NULL, currency TEXT NOT NULL, groundup REAL NOT NULL, gross real NOT NULL, year_num int NOT NULL, sample_id INT NOT NULL ";

            createTableSql += ");";

            using (var createTableCmd = DbConnection.GetCommand(createTableSql))
            {
                createTableCmd.Transaction = trans;
                createTableCmd.CommandTimeout = LossCreationTimeout;
                createTableCmd.ExecuteNonQuery();
            }


            var createIndividualLossTableSql =
                " INSERT INTO " + tableName +
                " SELECT l.loc_id reg_id, event_id, currency, SUM(groundup) groundup, SUM(gross) gross, year_num, sample_id ";
            
            createIndividualLossTableSql += " FROM " + lossTable + " l JOIN " + exposureTable + " e on l.origin_id = e.origin_file_line";
            createIndividualLossTableSql += " GROUP BY l.loc_id, event_id, currency, year_num, sample_id ";

            using (var createSummaryCmd = DbConnection.GetCommand(createIndividualLossTableSql))
            {
                createSummaryCmd.Transaction = trans;
                createSummaryCmd.CommandTimeout = LossCreationTimeout;
                createSummaryCmd.ExecuteNonQuery();
            }
            var indexSql = "CREATE INDEX " + tableName + "_event_id_origin_id_idx ON " + tableName + " (event_id, reg_id);";

            using (var indexCmd = DbConnection.GetCommand(indexSql))
            {
                indexCmd.Transaction = trans;
                indexCmd.CommandTimeout = LossCreationTimeout;
                indexCmd.ExecuteNonQuery();
            }
        }


        internal override void CreateSummaryTable(DbTransaction trans, string lossTable)
        {
        }

        internal override void CreateUniLossTable(string tableName)
        {
            var createTableSql = 
                "CREATE TABLE " + tableName + " (" + 
                "\r\n                    [event_id] INTEGER NOT NULL, " +
                "\r\n                    [origin_id] INTEGER NOT NULL, " +
                "\r\n                    [loc_id] INTEGER NOT NULL, " +
                "\r\n                    [currency] TEXT NOT NULL, " +
                "\r\n                    [groundup] REAL NOT NULL, " +
                "\r\n                    [gross] REAL NOT NULL, " +
                "\r\n                    [year_num] INTEGER NOT NULL, " +
                "\r\n                    [sample_id] INTEGER NOT NULL";
                
                createTableSql += ");";

            var createTableCmd = DbConnection.GetCommand(createTableSql);
            createTableCmd.ExecuteNonQuery();
        }
        #endregion
    }
}
