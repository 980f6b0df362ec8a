/*
 * Builds the SQL Server tables that hold exposure, coverage and loss data, and the SQL that rolls
 * losses and exposure values up to coarser regional resolutions or spreads them down to finer
 * ones. The Create methods run DDL and inserts right away, mostly inside the caller's transaction.
 * The methods ending in Sql only return statement text, which the inherited Creator logic
 * executes. One chain links loss rows to exposure rows through origin_id = origin_file_line and
 * feeds a LocId summary, which in turn feeds the all-region summary. Every cover column list comes
 * from Creator.DefaultCoverGrossColumns or a list the caller passes in, so a table and its insert
 * agree only when both are built from the same list in the same order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using NLog;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Accessors
{
    /// <summary>
    /// SQL Server implementation of the Creator hooks; the base class decides when each hook runs
    /// and supplies DbConnection, LossCreationTimeout and the table-name helpers used below.
    /// </summary>
    public class CreatorSql : Creator
    {
        public CreatorSql(ConduitBase dbConnection) : base(dbConnection)
        {
        }

        /// <summary>
        /// Shared by all instances; writes under the "Creator" logger name, so these messages
        /// appear together with the base class's table-creation logging.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetLogger("Creator");

        /// <summary>
        /// Shared column prefix for aggregate event loss tables. It ends in ", " so callers append
        /// further column definitions straight after it without adding a separator.
        /// </summary>
        const string AggregateCommonColsDefinition = "country_code CHAR(2) NOT NULL, hazard_id INTEGER NOT NULL, event_id INTEGER NOT NULL, " +
                                                     "year_num INTEGER NOT NULL, sample_id SMALLINT, ";

        /// <summary>
        /// Creates the return-period lookup table for a given number of simulated years and fills
        /// it from the in-memory AepInfo map. isAnnualTable chooses both the source map and the
        /// table name, so the annual and all-event variants can exist side by side for the same
        /// noYears.
        /// </summary>
        protected override void CreateAriFilterTable(DbTransaction transaction, long noYears, bool isAnnualTable)
        {
            Dictionary<int, AepInfo> idToAriMapping = isAnnualTable
                                                          ? GetAnnualAris(noYears)
                                                          : GetAllEventAris(noYears);
            var ariFilterTableName = isAnnualTable ? GetAnnualAriFilterTableName(noYears) : GetAriFilterTableName(noYears);

            var dbCreateStatement = " CREATE TABLE dbo." + ariFilterTableName;
            // rank is the primary key, so two AepInfo values with the same Rank make the batched
            // insert fail and leave the transaction to the caller to roll back.
            dbCreateStatement += "     ( rank INT NOT NULL, ari DECIMAL(15, 4) NOT NULL, aep DECIMAL(9,8) NOT NULL, annual_rank int NOT NULL";
            dbCreateStatement += "      PRIMARY KEY (rank))";

            DbCommand createAriReturnPeriodTableCommand = DbConnection.GetCommand(dbCreateStatement);
            createAriReturnPeriodTableCommand.Transaction = transaction;
            createAriReturnPeriodTableCommand.CommandTimeout = LossCreationTimeout;
            createAriReturnPeriodTableCommand.ExecuteNonQuery();

            // The SELECT * adapter is never used to read rows. It supplies the schema for the
            // DataTable and the command builder with what it needs to generate a matching INSERT.
            var selectStarForAriTable = DbConnection.GetSelectAdapter("SELECT * FROM " + ariFilterTableName);
            selectStarForAriTable.SelectCommand.Transaction = transaction;

            var createAriReturnPeriodTableDataTable = new DataTable();
            // FillSchema gives the DataTable typed columns, so the decimal and int values assigned
            // below are converted to the column types before they are sent.
            selectStarForAriTable.FillSchema(createAriReturnPeriodTableDataTable, SchemaType.Mapped);
            DbCommand insertAriFilterCommand;
            // The generated INSERT is pulled out before the builder is disposed and is attached to
            // the adapter by hand further down, together with the transaction it has to run in.
            using (DbCommandBuilder commandBuilder = DbConnection.GetCommandBuilder(selectStarForAriTable))
            {
                insertAriFilterCommand = commandBuilder.GetInsertCommand();
            }

            insertAriFilterCommand.Transaction = transaction;
            // UpdateBatchSize is set only when the provider supports batching; otherwise Update
            // sends one INSERT per row.
            if (DbConnection.CanAddBatchSize())
                selectStarForAriTable.UpdateBatchSize = 10000;

            // Every row is added in the Added state, so Update issues one INSERT per row. An empty
            // map leaves an empty table, because Update has nothing to send.
            foreach (var aep in idToAriMapping.Values)
            {
                var row = createAriReturnPeriodTableDataTable.NewRow();
                row["rank"] = aep.Rank;
                row["ari"] = aep.Ari;
                row["aep"] = aep.Aep;
                row["annual_rank"] = aep.AnnualRank;
                createAriReturnPeriodTableDataTable.Rows.Add(row);
            }

            selectStarForAriTable.InsertCommand = insertAriFilterCommand;
            selectStarForAriTable.Update(createAriReturnPeriodTableDataTable);

            Logger.Info(ariFilterTableName + " table created");
        }

        /// <summary>
        /// Rolls raw per-origin losses up to one row per location. The loss table's origin_id is
        /// matched to the exposure's origin_file_line, and the location id is stored as reg_id. The
        /// result table is the input for CreateSummaryTable, so this method has to run first.
        /// </summary>
        internal override void CreateLocIdSummaryFromRaw(DbTransaction trans, string lossTable, string exposureTable)
        {
            String dbCreateStatement = " Create table dbo." + TableNameConversions.LossToSummaryTableName(lossTable, EnumResolution.LocId)
                                       + " (reg_id varchar(100) NOT NULL, event_id int NOT NULL, currency char(3) NOT NULL, groundup real NOT NULL, gross real NOT NULL, year_num int NOT NULL, sample_id smallint NOT NULL ";
            // Adds one SPARSE real column per default cover, placed after sample_id in list order.
            // The INSERT below has no column list and depends on the SELECT producing these
            // columns in the same order.
            dbCreateStatement = Creator.DefaultCoverGrossColumns.Aggregate(dbCreateStatement, (current, coverCol) => current + " , " + coverCol + " real SPARSE ");
            dbCreateStatement += ")";

            var dbInsertStatement = " INSERT into " + TableNameConversions.LossToSummaryTableName(lossTable, EnumResolution.LocId)
                                  + " WITH (TABLOCK)  SELECT l.loc_id reg_id, event_id, currency, sum(groundup) groundup, sum(gross) gross, year_num, sample_id";
            // NULLIF(sum(ISNULL(c,0)),0) turns a group that is all NULL, or that sums to exactly
            // 0, into NULL so the sparse column stays empty. For example, values NULL and NULL
            // give NULL, 3 and NULL give 3, and 5 and -5 give NULL.
            dbInsertStatement = Creator.DefaultCoverGrossColumns.Aggregate(dbInsertStatement, (current, coverCol) => current + " , NULLIF(sum(ISNULL(" + coverCol + ",0)),0)");
            // Inner join: loss rows whose origin_id has no matching exposure origin_file_line are
            // dropped from the summary.
            dbInsertStatement += " from " + lossTable + " l join " + exposureTable + " e on l.origin_id = e.origin_file_line";
            dbInsertStatement += " group by l.loc_id, event_id, currency, year_num, sample_id";

            // The create and the insert share the caller's transaction and the long loss timeout,
            // so a failed insert can be rolled back together with the table creation.
            using (DbCommand createLocIdLossCmd = DbConnection.GetCommand(dbCreateStatement))
            {
                createLocIdLossCmd.Transaction = trans;
                createLocIdLossCmd.CommandTimeout = LossCreationTimeout;
                createLocIdLossCmd.ExecuteNonQuery();
            }
            using (DbCommand insertLocIdCmd = DbConnection.GetCommand(dbInsertStatement))
            {
                insertLocIdCmd.Transaction = trans;
                insertLocIdCmd.CommandTimeout = LossCreationTimeout;
                insertLocIdCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Builds the portfolio-wide summary, one row per event, currency, year and sample. It
        /// reads the LocId summary table, not the raw losses, so CreateLocIdSummaryFromRaw must
        /// already have filled that table in the same transaction or an earlier one.
        /// </summary>
        internal override void CreateSummaryTable(DbTransaction trans, string lossTable)
        {
            String dbCreateStatement = " Create table dbo." + TableNameConversions.LossToSummaryTableName(lossTable, EnumResolution.All) + " ( event_id int NOT NULL, currency char(3) NOT NULL, groundup real NOT NULL, gross real NOT NULL, year_num int NOT NULL, sample_id smallint NOT NULL ";
            dbCreateStatement = Creator.DefaultCoverGrossColumns.Aggregate(dbCreateStatement, (current, coverCol) => current + " , " + coverCol + " real SPARSE ");
            dbCreateStatement += " ) ";

            var dbInsertStatement = " INSERT into " + TableNameConversions.LossToSummaryTableName(lossTable, EnumResolution.All) + " WITH (TABLOCK)  SELECT event_id, currency, sum(groundup) groundup, sum([gross]) gross, year_num, sample_id ";
            // Here each cover sum is aliased with its own column name. The target still receives
            // values by position, in DefaultCoverGrossColumns order.
            dbInsertStatement = Creator.DefaultCoverGrossColumns.Aggregate(dbInsertStatement, (current, coverCol) => current + " , NULLIF(sum(ISNULL(" + coverCol + ",0)),0) " + coverCol);
            dbInsertStatement += " from " + TableNameConversions.LossToSummaryTableName(lossTable, EnumResolution.LocId) + " group by event_id, currency, year_num, sample_id ";

            using (DbCommand createGlobalLossCmd = DbConnection.GetCommand(dbCreateStatement))
            {
                createGlobalLossCmd.Transaction = trans;
                createGlobalLossCmd.CommandTimeout = LossCreationTimeout;
                createGlobalLossCmd.ExecuteNonQuery();
            }
            using (DbCommand insertGlobalCmd = DbConnection.GetCommand(dbInsertStatement))
            {
                insertGlobalCmd.Transaction = trans;
                insertGlobalCmd.CommandTimeout = LossCreationTimeout;
                insertGlobalCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns, without running it, the DDL for a region-level summary table. The reg_id type
        /// comes from ResolutionLookup for the given level, and the other columns match the tables
        /// above so that AccumulationSql and DisaggregationSql can insert into it by position.
        /// </summary>
        protected override string CreateSummaryTableSql(string lossTable, EnumResolution summaryLevel)
        {
            String dbCreateStatement = " Create table dbo." + TableNameConversions.LossToSummaryTableName(lossTable, summaryLevel) + " (reg_id " + ResolutionLookup.ToDbColumnSqlType(summaryLevel) + ", event_id int NOT NULL, currency char(3) NOT NULL, groundup real NOT NULL, gross real NOT NULL, year_num int NOT NULL, sample_id smallint NOT NULL";
            dbCreateStatement = Creator.DefaultCoverGrossColumns.Aggregate(dbCreateStatement, (current, coverCol) => current + " , " + coverCol + " real SPARSE ");
            dbCreateStatement += " ) ";
            return dbCreateStatement;
        }

        /// <summary>
        /// Returns an INSERT that sums location losses into regions at one resolution, taking each
        /// region id from the exposure column that ResolutionLookup.ToUniScaleId names.
        /// </summary>
        internal override string AccumulationSql(string lossTable, string exposureTable, EnumResolution resolution)
        {
            string resolutionCol = ResolutionLookup.ToUniScaleId(resolution);
            // If the resolution has a type column, only exposure rows whose type equals the
            // resolution's byte value are counted: a resolution with byte value 3 gives "where
            // <type column> = 3". Otherwise any row with a non-null id column counts.
            string whereClauseRes = !string.IsNullOrEmpty(ResolutionLookup.ToUniScaleType(resolution)) ?
                ("where " + ResolutionLookup.ToUniScaleType(resolution) + " = " + (byte)resolution) : (" where " + resolutionCol + " is not null");
            var dbInsertStatement = "insert into dbo." + TableNameConversions.LossToSummaryTableName(lossTable, resolution) + " WITH (TABLOCK)   SELECT " + resolutionCol + " reg_id, event_id, currency, sum(groundup) groundup, sum(gross) gross, year_num, sample_id ";
            foreach (String coverCol in Creator.DefaultCoverGrossColumns)
            {
                dbInsertStatement += " , NULLIF(sum(ISNULL(" + coverCol + ",0)),0) ";
            }
            // The trailing semicolon lets callers join several of these statements into one batch.
            dbInsertStatement += " from " + lossTable + " l join " + exposureTable + " e on l.origin_id = e.origin_file_line " + whereClauseRes
                                 + " group by " + resolutionCol + ", event_id, currency, year_num, sample_id; ";

            return dbInsertStatement;
        }

        /// <summary>
        /// Returns an INSERT that spreads losses from exposures located only at fromRes down to
        /// toRes regions. Each loss is scaled by the frac column supplied by the inherited
        /// DisaggregationJoin, aliased c. A groundup of 100 joined to two regions with frac 0.25
        /// and 0.75 adds 25 and 75 to those regions.
        /// </summary>
        internal override string DisaggregationSql(string lossTable, string exposureTable, string countryCode, EnumResolution fromRes, EnumResolution toRes)
        {
            var dbInsertStatement = " insert into dbo." + TableNameConversions.LossToSummaryTableName(lossTable, toRes) + " WITH (TABLOCK)  SELECT c." + ResolutionLookup.ToDbColumnName(toRes) + " reg_id, event_id, currency, sum(groundup*frac) groundup, sum(gross*frac) gross, year_num, sample_id";
            foreach (String coverCol in Creator.DefaultCoverGrossColumns)
            {
                dbInsertStatement += " , NULLIF(sum(ISNULL(" + coverCol + ",0)*frac),0) ";
            }
            // Only exposures whose best_res is fromRes and that have no toRes id are spread. Rows
            // that already carry a toRes id are counted by AccumulationSql instead, so the two
            // statements do not count the same exposure twice.
            dbInsertStatement += " from " + lossTable + " l join " + exposureTable + " e on l.origin_id = e.origin_file_line " +
                                 " join " + DisaggregationJoin(countryCode, fromRes, toRes) +
                                 " where e.best_res = " + (byte)fromRes + " and e." + ResolutionLookup.ToUniScaleId(toRes) +
                                 " is null group by c." + ResolutionLookup.ToDbColumnName(toRes) + ", event_id, currency, year_num, sample_id";
            return dbInsertStatement;
        }

        /// <summary>
        /// Returns a guarded CREATE for the structure-level summary table. It adds country_code and
        /// agg_id to the usual region summary columns and carries no cover columns.
        /// </summary>
        internal override string CreateStructureSummaryTableSql(string lossTable, EnumResolution summaryLevel)
        {
            // The IF NOT EXISTS prefix and the CREATE form one statement, so running the returned
            // text again when dbo already holds the table does nothing.
            string sqlScript = "IF NOT EXISTS (SELECT * FROM sys.tables t JOIN sys.schemas s ON (t.schema_id = s.schema_id) WHERE s.name = 'dbo' AND t.name = '" + 
                               TableNameConversions.StructureLossToSummaryTableName(lossTable, summaryLevel) + "')";

            string dbCreateStatement = " CREATE TABLE dbo." + TableNameConversions.StructureLossToSummaryTableName(lossTable, summaryLevel) +
                                       " (country_code CHAR(3) NOT NULL, reg_id " + ResolutionLookup.ToDbColumnSqlType(summaryLevel) + ", " +
                                       " agg_id VARCHAR(100) NOT NULL, event_id int NOT NULL, currency CHAR(3), groundup REAL NOT NULL, gross REAL NOT NULL, " +
                                       " year_num INT NOT NULL, sample_id SMALLINT)";
            return sqlScript + dbCreateStatement;
        }

        /// <summary>
        /// Same accumulation as AccumulationSql, but for structure losses. exposureSql is inlined
        /// as a derived table aliased e, which must provide loc_id, country_code, best-resolution
        /// data and the resolution id and type columns. Loss rows are matched on reg_id = loc_id.
        /// </summary>
        internal override string StructureAccumulationSql(string lossTable, string exposureSql, EnumResolution resolution)
        {
            string resolutionCol = ResolutionLookup.ToUniScaleId(resolution);
            string whereClauseRes = !string.IsNullOrEmpty(ResolutionLookup.ToUniScaleType(resolution)) ?
                (" WHERE " + ResolutionLookup.ToUniScaleType(resolution) + " = " + (byte)resolution) : (" WHERE " + resolutionCol + " IS NOT NULL ");
            var insertSql = " INSERT INTO dbo." + TableNameConversions.StructureLossToSummaryTableName(lossTable, resolution) +
                            " WITH (TABLOCK)  SELECT e.country_code, " + resolutionCol + " reg_id, agg_id, event_id, currency, SUM(groundup) groundup, SUM(gross) gross, year_num, sample_id ";
            // Grouping adds country_code and agg_id, so each output row is one region within one
            // country for one aggregation id, event, currency, year and sample.
            insertSql += " FROM " + lossTable + " l JOIN (" + exposureSql + ") e ON l.reg_id = e.loc_id " + whereClauseRes
                                 + " GROUP BY e.country_code, " + resolutionCol + ", agg_id, event_id, currency, year_num, sample_id; ";

            return insertSql;
        }

        /// <summary>
        /// Structure-level counterpart of DisaggregationSql. It takes the same fromRes/toRes filter
        /// and frac scaling, reads exposure from the inlined exposureSql, and keeps country_code
        /// and agg_id in the grouping.
        /// </summary>
        internal override string StructureDisaggregationSql(string lossTable, string exposureSql, string countryCode, EnumResolution fromRes, EnumResolution toRes)
        {
            var insertSql = "INSERT INTO dbo." + TableNameConversions.StructureLossToSummaryTableName(lossTable, toRes) + 
                            " WITH (TABLOCK)  SELECT e.country_code, c." + ResolutionLookup.ToDbColumnName(toRes) + " reg_id, agg_id, event_id, currency, SUM(groundup*frac) groundup, SUM(gross*frac) gross, year_num, sample_id ";
            insertSql += " FROM " + lossTable + " l JOIN (" + exposureSql + ") e ON l.reg_id = e.loc_id " +
                                 " JOIN " + DisaggregationJoin(countryCode, fromRes, toRes) +
                                 " WHERE e.best_res = " + (byte)fromRes + " AND e." + ResolutionLookup.ToUniScaleId(toRes) +
                                 " IS NULL GROUP BY e.country_code, c." + ResolutionLookup.ToDbColumnName(toRes) + ", agg_id, event_id, currency, year_num, sample_id";
            return insertSql;
        }

        /// <summary>
        /// Creates a structure exposure table whose columns are listed by
        /// ColumnStore.StructureColumns, after an auto-increment id whose syntax comes from the
        /// connection. It returns the name it was given so callers can chain on it.
        /// </summary>
        internal override string CreateStructureTable(DbTransaction trans, string tableName)
        {
            string ddlSql = "CREATE TABLE dbo." + tableName;
            ddlSql += " ( id " + DbConnection.GetAutoIncrementPhrase() + ", ";
            // Column order follows the StructureColumns sequence. No timeout is set here, so the
            // command keeps its default.
            ddlSql += string.Join(",", ColumnStore.StructureColumns.Select(sc => sc.Descriptor.DbColumnName + " " + sc.Descriptor.DbColumnType));
            ddlSql += " );";
            using (DbCommand createStructureExposureCommand = DbConnection.GetCommand(ddlSql))
            {
                createStructureExposureCommand.Transaction = trans;
                createStructureExposureCommand.ExecuteNonQuery();
            }
            return tableName;
        }

        internal override void CreateUniExposureTable(DbTransaction trans, string tableName)
        {
            var colSql = "CREATE TABLE [dbo]." + tableName + " (\r\n" +
        "	                        [loc_id] [varchar](100) NOT NULL,\r\n" +
        "	                        [latitude] [float] NULL,\r\n" +
        "	                        [longitude] [float] NULL,\r\n" +
        "	                        [address_type] [tinyint] NULL,\r\n" +
        "	                        [address_id] [varchar](50) NULL,\r\n" +
        "	                        [best_res] [tinyint] NULL,\r\n" +
        "	                        [country_code] [char](2) NULL,\r\n" +
        "	                        [state] [varchar](50) NULL,\r\n" +
        "	                        [zone_type] [tinyint] NULL,\r\n" +
        "	                        [zone_id] [int] NULL,\r\n" +
        "	                        [catchment_type] [tinyint] NULL,\r\n" +
        "	                        [catchment_id] [int] NULL,\r\n" +
        "	                        [lrg_type] [tinyint] NULL,\r\n" +
        "	                        [lrg_id] [int] NULL,\r\n" +
        "	                        [med_type] [tinyint] NULL,\r\n" +
        "	                        [med_id] [int] NULL,\r\n" +
        "	                        [fine_type] [tinyint] NULL,\r\n" +
        "	                        [fine_id] [int] NULL,\r\n" +
        "	                        [lob_id] [int] NOT NULL,\r\n" +
        "	                        [props] [varchar](1024) NULL,\r\n" +
        "	                        [modelled] [smallint] DEFAULT 0,\r\n" +
        "	                        [origin_file_line] [int] NOT NULL\r\n" +
    "                        )";
            using (DbCommand createUniExposureTable = DbConnection.GetCommand(colSql))
            {
                createUniExposureTable.Transaction = trans;
                createUniExposureTable.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates the coverage table: one row per location line with cover, peril, value and
        /// terms. It links back to the exposure table through origin_file_line, which is the join
        /// the exposure summary SQL uses.
        /// </summary>
        internal override void CreateUniCoverageTable(DbTransaction trans, string tableName)
        {
            var colSql = "CREATE TABLE [dbo]." + tableName + " (\r\n" +
        "	                        [loc_id] [varchar](100) NOT NULL,\r\n" +
        "	                        [cover_id] [tinyint] NULL,\r\n" +
        "	                        [peril_id] [tinyint] NULL,\r\n" +
        "	                        [value] [float] NULL,\r\n" +
        "	                        [currency] [char](3) NULL,\r\n" +
        "	                        [deductible] [float] NULL,\r\n" +
        "	                        [limit] [float] NULL,\r\n" +
        "	                        [scale_id] [tinyint] NULL,\r\n" +
        "	                        [origin_file_line] [int] NOT NULL\r\n" +
    "                        )";
            using (var createUniCoverageTable = DbConnection.GetCommand(colSql))
            {
                createUniCoverageTable.Transaction = trans;
                createUniCoverageTable.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates, only if missing, the registry table that gets one row per exposure table and
        /// resolution whose summary has been built. It runs outside any transaction.
        /// </summary>
        protected override void CreateUniExposureSummaryTable()
        {
            string sql = "IF NOT EXISTS (SELECT * FROM sysobjects WHERE id = object_id(N'[dbo].[" + PortfolioSummaryTableName + "]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1) ";
            sql += " CREATE TABLE [dbo].[" + PortfolioSummaryTableName + "] (\r\n" +
                   "                            [id] [int] NOT NULL,\r\n" +
                   "	                        [resolution] [tinyint] NOT NULL,\r\n" +
                   "                            [props] [varchar](1024) NULL)";
            using (DbCommand createUniExposureSummaryTable = DbConnection.GetCommand(sql))
            {
                createUniExposureSummaryTable.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates the aggregate table for one exposure table and resolution if it is missing,
        /// fills it country by country, and then records the pair in the portfolio summary table.
        /// That last insert needs CreateUniExposureSummaryTable to have run, and it appends a new
        /// row on every call.
        /// </summary>
        protected override void PopulateUniExposureSummary(string exposureTableName, EnumResolution summaryLevel)
        {
            string tableName = TableNameConversions.ExposureToAggregateTableName(exposureTableName, summaryLevel);
            string sqlScript = "IF NOT EXISTS (SELECT * FROM sysobjects WHERE id = object_id(N'[dbo].[" + tableName + "]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1) ";
            // The insert statements fill this table by position, in this order: a row number lands
            // in origin_file_line, then the region id, currency, country, value, deductible,
            // limit, cover_id, lob_id, modelled and peril_id.
            sqlScript += " CREATE TABLE [dbo].[" + tableName + "] (\r\n" +
                         "                            [origin_file_line] [int] NOT NULL, \r\n" +
                         "	                        [" + ResolutionLookup.ToDbColumnName(summaryLevel) + "] [varchar](100) NOT NULL,\r\n" +
                         "	                        [currency] [char](3) NULL,\r\n" +
                         "                            [country_code] [char](2) NULL,\r\n" +
                         "	                        [value] [float] NULL,\r\n" +
                         "	                        [deductible] [float] NULL,\r\n" +
                         "	                        [limit] [float] NULL,\r\n" +
                         "                            [cover_id] [tinyint] NULL,\r\n" +
                         "                            [lob_id] [int] NOT NULL,\r\n" +
                         "                            [modelled] [smallint] NULL,\r\n" +
                         "                            [peril_id] [tinyint] NULL,\r\n" +
                       "                        )";
            using (DbCommand createAggregateTable = DbConnection.GetCommand(sqlScript))
            {
                createAggregateTable.ExecuteNonQuery();
            }

            // The per-country fill is inherited; it is called once for every country in
            // Countries.InstalledDb, using the coverage table derived from the exposure table's
            // name.
            foreach (var countryCode in Countries.InstalledDb)
            {
                PopulateUniExposureSummaryTable(TableNameConversions.ExposureToCoverTableName(exposureTableName), exposureTableName, summaryLevel, countryCode);
            }
            // Values go in column order id, resolution, props. props is left NULL, and the id is
            // derived from the exposure table name.
            using (DbCommand updateSummaryTable = DbConnection.GetCommand("INSERT INTO " + PortfolioSummaryTableName + " VALUES(" + TableNameConversions.ExposureToId(exposureTableName) + "," + (byte)summaryLevel + ", NULL )"))
            {
                updateSummaryTable.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns an INSERT that sums one country's coverage values per region at summaryLevel,
        /// split by currency, cover, line of business, modelled flag and peril, using the same
        /// type/id filter as AccumulationSql.
        /// </summary>
        protected override string ExposureAccumulationSql(string coverTable, string exposureTable, EnumResolution summaryLevel, string countryCode)
        {          
            string resolutionCol = ResolutionLookup.ToUniScaleId(summaryLevel);
            string whereClauseRes = !string.IsNullOrEmpty(ResolutionLookup.ToUniScaleType(summaryLevel)) ?
                (" WHERE " + ResolutionLookup.ToUniScaleType(summaryLevel) + " = " + (byte)summaryLevel) : (" WHERE " + resolutionCol + " IS NOT NULL ");

            // The country code is lower-cased both in this filter and in the value written to the
            // aggregate row.
            whereClauseRes += " AND country_code = '" + countryCode.ToLower() + "' ";
            // Keeps only cover ids up to the largest EnumCover value. If that largest member is N,
            // the text is "cover_id <= N". Cast<byte> needs EnumCover to have a byte underlying
            // type; otherwise it throws.
            whereClauseRes += " AND cover_id <= " + Enum.GetValues(typeof(EnumCover)).Cast<byte>().Max();

            // ROW_NUMBER fills the origin_file_line slot with a sequence ordered by region id. It
            // restarts at 1 in each statement, so rows from different countries can share a
            // number.
            var dbInsertStatement = "INSERT INTO dbo." + TableNameConversions.ExposureToAggregateTableName(exposureTable, summaryLevel) +
                "  SELECT ROW_NUMBER() OVER (ORDER BY " + resolutionCol + "), " + resolutionCol + ", currency, '" + countryCode.ToLower() + "', sum(value) value, sum(deductible) deductible, sum(limit) limit, cover_id, lob_id, modelled, peril_id " +
                " FROM " + coverTable + " l JOIN " + exposureTable + " e ON l.origin_file_line = e.origin_file_line " + whereClauseRes
                + " GROUP BY " + resolutionCol + ", currency, cover_id, lob_id, modelled, peril_id; ";

            return dbInsertStatement;
        }

        /// <summary>
        /// Returns an INSERT that spreads one country's coverage values from fromRes-only exposures
        /// down to toRes regions, scaling value, deductible and limit by frac from
        /// DisaggregationJoin. A value of 1000 with frac 0.4 contributes 400.
        /// </summary>
        protected override string ExposureDisaggregationSql(string coverTable, string exposureTable, string countryCode, EnumResolution fromRes, EnumResolution toRes)
        {
            var dbInsertStatement = "INSERT INTO dbo." + TableNameConversions.ExposureToAggregateTableName(exposureTable, toRes) +
                " SELECT ROW_NUMBER() OVER (ORDER BY c." + ResolutionLookup.ToDbColumnName(toRes) + "), c." + ResolutionLookup.ToDbColumnName(toRes) + ", currency, '" + countryCode.ToLower() + "', sum(value*frac) value, sum(deductible*frac) deductible, sum(limit*frac) limit, cover_id, e.lob_id, modelled, peril_id ";
            dbInsertStatement += " FROM " + coverTable + " l JOIN " + exposureTable + " e ON l.origin_file_line = e.origin_file_line " +
                                 " JOIN " + DisaggregationJoin(countryCode, fromRes, toRes) +
                                 " WHERE e.best_res = " + (byte)fromRes + " AND e." + ResolutionLookup.ToUniScaleId(toRes) + " is null" +
                                 " AND country_code = '" + countryCode.ToLower() + "'" +
                                 " AND cover_id <= " + Enum.GetValues(typeof(EnumCover)).Cast<byte>().Max() +
                                 " GROUP BY c." + ResolutionLookup.ToDbColumnName(toRes) + ", currency, cover_id, e.lob_id, modelled, peril_id;";
           
            return dbInsertStatement;
        }

        /// <summary>
        /// Creates the raw loss table outside any transaction. Each row ties a loss to an exposure
        /// line through origin_id, and one SPARSE real column is added per default cover, in list
        /// order.
        /// </summary>
        internal override void CreateUniLossTable(string tableName)
        {
            string sql = "CREATE TABLE [dbo]." + tableName + "(\r\n" +
        "	            [origin_id] [int] NOT NULL,\r\n" +
        "	            [loc_id] [varchar](100) NOT NULL,\r\n" +
        "	            [event_id] [int] NOT NULL,\r\n" +
        "               [currency] [char](3) NOT NULL,\r\n" +
        "	            [groundup] [real] NOT NULL,\r\n" +
        "	            [gross] [real] NOT NULL,\r\n" +
        "	            [year_num] [int] NOT NULL,\r\n" +
        "               [sample_id] [smallint] NOT NULL";
            foreach (string s in Creator.DefaultCoverGrossColumns)
            {
                sql += " , [" + s + "] [real] SPARSE ";
            }
            sql += ")";
            using (var createUniLossTable = DbConnection.GetCommand(sql))
                createUniLossTable.ExecuteNonQuery();
        }

        /// <summary>
        /// Drops every table whose name starts with tablePrefix. It runs outside any transaction,
        /// so each drop takes effect immediately.
        /// </summary>
        internal override void PurgeIncompletePartialResults(string tablePrefix)
        {
            var sqlQuery = "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME LIKE @tablePrefix";
            var tablesList = new List<String>();
            using (DbCommand incompleteTableEnumCmd = DbConnection.GetCommand(sqlQuery))
            {
                DbParameter prefixParameter = incompleteTableEnumCmd.CreateParameter();
                prefixParameter.ParameterName = "@tablePrefix";
                // The prefix is passed as a parameter with "%" appended. Any "%" or "_" inside the
                // prefix also acts as a LIKE wildcard, so "run_1" also matches "runX1...".
                prefixParameter.Value = tablePrefix + "%";
                incompleteTableEnumCmd.Parameters.Add(prefixParameter);
                // All names are read and the reader is closed before any DROP runs, so no command
                // is issued on the connection while the reader is still open.
                using (DbDataReader incompleteTableEnumReader = incompleteTableEnumCmd.ExecuteReader())
                {
                    while (incompleteTableEnumReader.Read()) tablesList.Add(Convert.ToString(incompleteTableEnumReader["TABLE_NAME"]));
                }
            }
            foreach (string tableName in tablesList)
            {
                string purgeCmdSql = "drop table " + tableName;
                using (DbCommand purgeTableCmd = DbConnection.GetCommand(purgeCmdSql))
                {
                    purgeTableCmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Builds per-aggregation annual totals with SELECT INTO, which creates the target table
        /// itself, so that table must not already exist. The inner query sums gross and groundup
        /// across all rows for each agg_id.
        /// </summary>
        public override void CreateAggregateStructureAnnualLossTable(DbTransaction transaction, string structureLossName,
            string aggregateAnnualLossTableName)
        {
              
                string sqlCmd =
                    "select ROW_NUMBER() over (partition by agg_id order by gross desc) rank, agg_id, gross, groundup into dbo." +
                    aggregateAnnualLossTableName +
                    " from\r\n                (select agg_id, sum(gross) gross, sum(groundup) groundup from " +
                    structureLossName + " group by agg_id) e ";
                using (var cmd = DbConnection.GetCommand(transaction, sqlCmd))
                {
                    cmd.CommandTimeout = LossCreationTimeout;
                    cmd.ExecuteNonQuery();
                
            }
        }

        /// <summary>
        /// Creates an empty structure event loss table. It repeats the columns of
        /// AggregateCommonColsDefinition, adds agg_id, currency and float gross, groundup and
        /// retained amounts, and runs in the given transaction with the loss timeout.
        /// </summary>
        public override void CreateStructureEventLossTable(DbTransaction transaction, string structureEventLossTableName)
        {
            string sqlCmd = "CREATE TABLE dbo." + structureEventLossTableName + " ( "
                            + "country_code CHAR(2) NOT NULL, hazard_id INTEGER NOT NULL, event_id INTEGER NOT NULL, "
                            + "year_num INTEGER NOT NULL, sample_id SMALLINT, "
                            + " agg_id VARCHAR(100) NOT NULL, currency CHAR(3), gross FLOAT, groundup FLOAT, retained FLOAT ) ; ";
            using (var cmd = DbConnection.GetCommand(transaction, sqlCmd))
            {
                cmd.CommandTimeout = LossCreationTimeout;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Copies a structure loss table into a new table through SELECT INTO, adding a rank for
        /// each agg_id and sample_id pair with the largest gross as 1. For one agg_id and sample,
        /// gross values 80 and 50 get ranks 1 and 2. Equal gross values receive distinct ranks in
        /// no fixed order.
        /// </summary>
        internal override void CreateRankedStructureTable(DbTransaction transaction, string structureLossName, string reinsTableName)
        {
            string sqlCmd =
                "SELECT c.rank, c.agg_id, c.hazard_id, c.event_id, c.year_num, c.sample_id, c.country_code, c.gross, c.groundup, c.retained INTO dbo." +
                reinsTableName +
                " FROM  ( SELECT  ROW_NUMBER() over (PARTITION BY agg_id, sample_id ORDER BY gross desc) rank,\r\n                        [hazard_id]\r\n                      ,[event_id]\r\n                      ,[year_num]\r\n                      ,[sample_id]\r\n                      ,[agg_id]\r\n                      ,[country_code]\r\n                      ,[gross]\r\n                      ,[groundup]\r\n                      ,[retained]  FROM " +
                structureLossName + " ) c";

            using (var cmd = DbConnection.GetCommand(transaction, sqlCmd))
            {
                cmd.CommandTimeout = LossCreationTimeout;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates an aggregate event loss table and fills it by summing the rows of a
        /// caller-supplied union query per country, hazard, portfolio, event, currency, year and
        /// sample. coverGrossColumns must be the same list for the create and the insert, and
        /// unionEventSelect must expose every column named here.
        /// </summary>
        public override void CreateAggregateEventLossTable(DbTransaction transaction, string unionEventSelect, 
            string aggregateEventLossTableName, long noYears, List<string> coverGrossColumns)
        {
            // Column order here, the common columns then portfolio_id, currency, gross, groundup
            // and the covers, is the order the INSERT's SELECT list follows, because the INSERT
            // names no columns.
            var sqlCmd = "CREATE TABLE dbo." + aggregateEventLossTableName + " ( " + AggregateCommonColsDefinition
                         + " portfolio_id INTEGER NOT NULL, currency CHAR(3) NOT NULL, gross float, groundup float";
            foreach (string s in coverGrossColumns)
            {
                sqlCmd += " , " + s + " real SPARSE ";
            }
            sqlCmd += ") ; ";
            // The timestamp is taken before the CREATE, so the logged duration covers both the
            // table creation and the insert.
            var now = DateTime.Now;
            using (var cmd = DbConnection.GetCommand(transaction, sqlCmd))
            {
                cmd.CommandTimeout = LossCreationTimeout;
                cmd.ExecuteNonQuery();
            }

            sqlCmd = "INSERT INTO " + aggregateEventLossTableName + "  SELECT country_code, hazard_id, event_id, year_num, sample_id, portfolio_id, currency, sum(gross) as gross, sum(groundup) as groundup ";
            foreach (string s in coverGrossColumns)
            {
                // SUM ignores NULLs, so a cover column is NULL in the result only when every row
                // in its group is NULL.
                sqlCmd += " , sum(" + s + ") as " + s;
            }

            sqlCmd += " FROM ( " + unionEventSelect + " ) u ";
            sqlCmd += " GROUP BY country_code, hazard_id, portfolio_id, event_id, currency, year_num, sample_id ";

            using (var cmd = DbConnection.GetCommand(transaction, sqlCmd))
            {
                cmd.CommandTimeout = LossCreationTimeout;
                cmd.ExecuteNonQuery();
            }
            Logger.Info(aggregateEventLossTableName + " creation (event) " + DateTime.Now.Subtract(now).TotalSeconds);
        }
    }
}
