/*
 * Builds the SQLite form of the loss-summary SQL used by the Creator base. It creates the raw loss
 * table and the per-resolution summary tables. It also produces INSERT … SELECT statements that
 * join losses to exposure rows on origin_id = origin_file_line and sum groundup and gross per
 * region, event, currency, year and sample. The Create methods run their SQL through the inherited
 * DbConnection, while the methods ending in Sql only return text for the caller to run. A table
 * from CreateSummaryTableSql must therefore exist before the matching AccumulationSql or
 * DisaggregationSql insert runs. Structure, exposure and reinsurance members throw
 * NotSupportedException here.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using NLog;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Accessors
{
    /// <summary>
    /// Holds no state of its own; the connection passed in goes to the Creator base, from which
    /// DbConnection and LossCreationTimeout are inherited.
    /// </summary>
    internal class CreatorSqlite : Creator
    {
        #region Ctor

        public CreatorSqlite(ConduitBase dbConnection)
            : base(dbConnection)
        {
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Runs three statements in order: create the location summary table, fill it from the raw
        /// losses, then index it, so the index is built over the already filled table. Each
        /// statement uses LossCreationTimeout.
        /// </summary>
        internal override void CreateLocIdSummaryFromRaw(DbTransaction trans, string lossTable, string exposureTable)
        {
            // The summary table name is derived from the loss table name at LocId resolution, the
            // same conversion AccumulationSql and DisaggregationSql use for their target tables.
            var tableName = TableNameConversions.LossToSummaryTableName(lossTable, EnumResolution.LocId);

            // reg_id is TEXT here because it receives loc_id values, which the raw loss table also
            // stores as TEXT.
            var createTableSql =
                "CREATE TABLE " + tableName + 
                " ( reg_id TEXT NOT NULL, event_id INTEGER NOT NULL, currency TEXT NOT NULL, groundup REAL NOT NULL, gross real NOT NULL, year_num int NOT NULL, sample_id INT NOT NULL ";

            createTableSql += ");";

            using (var createTableCmd = DbConnection.GetCommand(createTableSql))
            {
                // Binding every command to the caller's transaction keeps table, rows and index in
                // one unit, so a rollback by the caller removes all three.
                createTableCmd.Transaction = trans;
                createTableCmd.CommandTimeout = LossCreationTimeout;
                createTableCmd.ExecuteNonQuery();
            }


            // One row per loc_id, event, currency, year and sample. For example, two raw rows for
            // location A, event 7, with groundup 10 and 5, become one row with groundup 15. The
            // inner join drops loss rows whose origin_id matches no exposure origin_file_line.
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
            // The index covers (event_id, reg_id), the leading columns readers of the summary can
            // filter on.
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

        /// <summary>
        /// Unlike the other create methods, this runs with no transaction and the default command
        /// timeout. origin_id is the key later joined to exposure rows, and loc_id is the value
        /// grouped into reg_id.
        /// </summary>
        internal override void CreateUniLossTable(string tableName)
        {
            var createTableSql = 
                "CREATE TABLE " + tableName + " (" + 
                "\r\n                    [event_id] INTEGER NOT NULL, " +
                "\r\n                    [origin_id] INTEGER NOT NULL, " +
                "\r\n                    [loc_id] TEXT NOT NULL, " +
                "\r\n                    [currency] TEXT NOT NULL, " +
                "\r\n                    [groundup] REAL NOT NULL, " +
                "\r\n                    [gross] REAL NOT NULL, " +
                "\r\n                    [year_num] INTEGER NOT NULL, " +
                "\r\n                    [sample_id] INTEGER NOT NULL";
                
                createTableSql += ");";

            using (var createTableCmd = DbConnection.GetCommand(createTableSql))
                createTableCmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns text only and does not execute it. The reg_id column type comes from
        /// ResolutionLookup for the given level instead of the fixed TEXT used for location
        /// summaries.
        /// </summary>
        protected override string CreateSummaryTableSql(string lossTable, EnumResolution summaryLevel)
        {
            return "CREATE TABLE " + TableNameConversions.LossToSummaryTableName(lossTable, summaryLevel) +
                   " ( reg_id " + ResolutionLookup.ToDbColumnSqlType(summaryLevel) + ", event_id INTEGER NOT NULL, currency TEXT NOT NULL, groundup REAL NOT NULL, gross REAL NOT NULL, year_num INTEGER NOT NULL, sample_id INTEGER NOT NULL );";
        }

        /// <summary>
        /// Sums losses of exposures that already carry an id at the requested resolution into that
        /// resolution's summary table.
        /// </summary>
        internal override string AccumulationSql(string lossTable, string exposureTable, EnumResolution resolution)
        {
            string resolutionCol = ResolutionLookup.ToUniScaleId(resolution);
            // When ToUniScaleType yields a column, rows are kept where it equals the enum's byte
            // value; for example, a resolution with byte value 3 gives "WHERE <type column> = 3".
            // Otherwise any row with a non-null id column is kept.
            string whereClauseRes = !string.IsNullOrEmpty(ResolutionLookup.ToUniScaleType(resolution)) ?
                (" WHERE " + ResolutionLookup.ToUniScaleType(resolution) + " = " + (byte)resolution) : (" WHERE " + resolutionCol + " IS NOT NULL");
            return "INSERT INTO " + TableNameConversions.LossToSummaryTableName(lossTable, resolution) +
                   " SELECT " + resolutionCol + " reg_id, event_id, currency, SUM(groundup) groundup, SUM(gross) gross, year_num, sample_id " +
                   " FROM " + lossTable + " l JOIN " + exposureTable + " e ON l.origin_id = e.origin_file_line " + whereClauseRes +
                   " GROUP BY " + resolutionCol + ", event_id, currency, year_num, sample_id;";
        }

        /// <summary>
        /// Spreads losses of exposures geocoded only at fromRes across the finer toRes regions by
        /// joining DisaggregationJoin (alias c) and weighting by frac. For example, a loss of 100
        /// with fractions 0.6 and 0.4 yields 60 and 40.
        /// </summary>
        internal override string DisaggregationSql(string lossTable, string exposureTable, string countryCode, EnumResolution fromRes, EnumResolution toRes)
        {
            return "INSERT INTO " + TableNameConversions.LossToSummaryTableName(lossTable, toRes) +
                   " SELECT c." + ResolutionLookup.ToDbColumnName(toRes) + " reg_id, event_id, currency, SUM(groundup*frac) groundup, SUM(gross*frac) gross, year_num, sample_id " +
                   " FROM " + lossTable + " l JOIN " + exposureTable + " e ON l.origin_id = e.origin_file_line " +
                   " JOIN " + DisaggregationJoin(countryCode, fromRes, toRes) +
                   " WHERE e.best_res = " + (byte)fromRes + " AND e." + ResolutionLookup.ToUniScaleId(toRes) +
                   " IS NULL GROUP BY c." + ResolutionLookup.ToDbColumnName(toRes) + ", event_id, currency, year_num, sample_id;";
        }

        // The members below serve the desktop application's portfolio, structure and reinsurance tables,
        // which only SQL Server holds.

        protected override void CreateAriFilterTable(DbTransaction transaction, long noYears, bool isAnnualTable) => throw NotOnSqlite();
        internal override string CreateStructureTable(DbTransaction trans, string tableName) => throw NotOnSqlite();
        internal override string CreateStructureSummaryTableSql(string lossTable, EnumResolution summaryLevel) => throw NotOnSqlite();
        internal override string StructureAccumulationSql(string lossTable, string exposureSql, EnumResolution resolution) => throw NotOnSqlite();
        internal override string StructureDisaggregationSql(string lossTable, string exposureSql, string countryCode, EnumResolution fromRes, EnumResolution toRes) => throw NotOnSqlite();
        internal override void CreateUniExposureTable(DbTransaction trans, string tableName) => throw NotOnSqlite();
        internal override void CreateUniCoverageTable(DbTransaction trans, string tableName) => throw NotOnSqlite();
        protected override void CreateUniExposureSummaryTable() => throw NotOnSqlite();
        protected override void PopulateUniExposureSummary(string exposureTableName, EnumResolution summaryLevel) => throw NotOnSqlite();
        protected override string ExposureAccumulationSql(string coverTable, string exposureTable, EnumResolution summaryLevel, string countryCode) => throw NotOnSqlite();
        protected override string ExposureDisaggregationSql(string coverTable, string exposureTable, string countryCode, EnumResolution fromRes, EnumResolution toRes) => throw NotOnSqlite();
        internal override void PurgeIncompletePartialResults(string tablePrefix) => throw NotOnSqlite();
        public override void CreateAggregateStructureAnnualLossTable(DbTransaction transaction, string structureLossName, string aggregateAnnualLossTableName) => throw NotOnSqlite();
        public override void CreateStructureEventLossTable(DbTransaction transaction, string structureEventLossTableName) => throw NotOnSqlite();
        internal override void CreateRankedStructureTable(DbTransaction transaction, string structureLossName, string reinsTableName) => throw NotOnSqlite();
        public override void CreateAggregateEventLossTable(DbTransaction transaction, string unionEventSelect, string aggregateEventLossTableName, long noYears, List<string> coverGrossColumns) => throw NotOnSqlite();

        /// <summary>
        /// Shared by every unsupported member, so each throws the same NotSupportedException as
        /// soon as it is called.
        /// </summary>
        private static NotSupportedException NotOnSqlite()
        {
            return new NotSupportedException("Only SQL Server holds the desktop application's tables");
        }
        #endregion
    }
}
