/*
 * Reads currencies and exchange rates for cover and structure tables, names the raw loss tables a
 * calculation fills, and turns them into summary tables. Loss batches go through FlushLosses,
 * which uses bulk copy for SQL Server, row inserts for SQLite or CSV files, depending on the
 * conduit brand. Work split across tags lands in per-tag tables or files, which
 * CombinePartialResults merges into the table named from the results tag alone.
 * CreateUniLossSummaries then builds summaries from that table and drops it in the same
 * transaction. DbConn serves shared queries, while each flush opens a separate conduit from the
 * conduit service.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Accessors
{
    public class CalculatorsAccessor : AccessorBase, ICalculatorsAccessor
    {
        /// <summary>
        /// Issues the backend-specific statements for loss and summary tables; it is either passed
        /// in or obtained for DbConn.
        /// </summary>
        private readonly Creator _creator;
        /// <summary>
        /// Kept next to the base connection to read the backend brand and connection string, and to
        /// open separate conduits when flushing.
        /// </summary>
        private readonly ConduitService _conduit;
        /// <summary>
        /// Every loss table and partial file name starts with this prefix; LossTableName appends
        /// the results tag to it.
        /// </summary>
        public static string UniLossPrefix = "u_loss";

        /// <summary>
        /// Default resolutions summarised for each country code when the caller passes no list;
        /// only "nz" and "au" are keys, so any other code without a list throws
        /// KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<string, List<EnumResolution>> SummariesToDo =
            new Dictionary<string, List<EnumResolution>>
            {
                { "nz", new List<EnumResolution> {EnumResolution.Ward, EnumResolution.Territory, EnumResolution.All} },
                {
                    "au",
                    new List<EnumResolution>
                    {EnumResolution.Ward, EnumResolution.Territory, EnumResolution.Region, EnumResolution.State}
                }
            };

        /// <summary>
        /// Applies to the SQL Server bulk copy of each loss batch.
        /// </summary>
        protected const int BulkInsertTimeout = 3600; //in seconds
        /// <summary>
        /// Command timeout for each per-tag merge batch on SQL Server and SQLite.
        /// </summary>
        protected const int TableCombineTimeOut = 500; //in seconds


        public CalculatorsAccessor(ConduitService conduitService, Creator creator = null) : base(conduitService)
        {
            _conduit = conduitService;

            // The base constructor runs first, so DbConn is already set when a default creator is
            // obtained for it.
            _creator = creator ?? Creator.Get(DbConn);
        }

        #region Exchange Rates

        public List<string> ExposureCurrencyList(string exposureTableName)
        {
            // Currencies come from the cover table derived from the exposure table name; a null
            // result from that conversion yields an empty list in CurrencyList.
            var tableName = TableNameConversions.ExposureToCoverTableName(exposureTableName);
            return CurrencyList(tableName);
        }

        public List<string> StructureCurrencyList(int structureId)
        {
            // Structure tables are named by appending the id, e.g. id 12 reads rf_structure_str12.
            return CurrencyList("rf_structure_str" + structureId);
        }

        /// <summary>
        /// Returns each distinct currency once, in whatever order the database gives; a null name
        /// or a missing table gives an empty list rather than an error.
        /// </summary>
        private List<string> CurrencyList(string tableName)
        {
            List<string> result = new List<string>();
            if (tableName == null || !DbConn.TableExists(tableName))
            {
                return result;
            }
            // The table name is joined into the SQL text, so it must be a plain identifier; only
            // values can be passed as parameters.
            string currenciesLine = "select distinct currency from " + tableName;
            using (var cmd = DbConn.GetCommand(currenciesLine))
            {
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(Convert.ToString(reader["currency"]));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Picks the currency that appears on the most cover rows, and the database breaks any tie;
        /// falls back to "AUD" when the table is absent or yields nothing.
        /// </summary>
        public string MostUsedCurrency(string exposureTableName)
        {
            var tableName = TableNameConversions.ExposureToCoverTableName(exposureTableName);
            if (tableName == null || !DbConn.TableExists(tableName))
            {
                return "AUD";
            }
            //top is TSQL specific
            string sqlText = $"SELECT top 1 currency FROM {tableName} group by currency order by count(*) desc";
            // SQLite has no TOP, so the same query is rebuilt with LIMIT 1.
            if (DbConn is SqliteServerConduit)
            {
                sqlText = $"SELECT currency FROM {tableName} group by currency order by count(*) desc limit 1";
            }
            object result;
            using (var cmd = DbConn.GetCommand(sqlText))
            {
                result = cmd.ExecuteScalar();
            }
            // An empty table makes ExecuteScalar return null, which is handled the same as a NULL
            // currency.
            if (result == DBNull.Value || result == null)
            {
                return "AUD";
            }
            return Convert.ToString(result);
        }

        /// <summary>
        /// Expresses each requested currency's stored rate relative to the base currency by
        /// dividing by the base currency's own rate, e.g. a base rate of 2.0 and a currency rate of
        /// 1.5 give 0.75; currencies with no row in base_currency are left out of the result.
        /// </summary>
        public List<CurrencyRate> RetrieveRates(List<string> currencies, string baseCurrency)
        {
            string baseCurrencyRateSql = "SELECT rate FROM base_currency where currency = @base_currency";
            object rateOfBaseCurrency;
            using (var cmd = DbConn.GetCommand(baseCurrencyRateSql))
            {
                AddParameter(cmd, "@base_currency", baseCurrency);
                rateOfBaseCurrency = cmd.ExecuteScalar();
            }
            // If the base currency has no row, the divisor is 1 and stored rates pass through
            // unchanged.
            var baseCurRate = rateOfBaseCurrency != null && rateOfBaseCurrency != DBNull.Value
                ? Convert.ToDouble(rateOfBaseCurrency)
                : 1;
            // One parameter per currency, named @currency0, @currency1 and so on, keeps the values
            // out of the SQL text.
            var currencyParameters = currencies.Select((currency, index) => "@currency" + index).ToList();
            // An empty list would make IN () invalid SQL, so it becomes a single empty-string
            // literal, which matches only a currency stored as an empty string.
            string currencyList = currencyParameters.Count == 0 ? "''" : string.Join(",", currencyParameters);
            string sqlText =
                $"select currency, rate/@base_rate rate from base_currency where currency in ({currencyList})";
            List<CurrencyRate> result = new List<CurrencyRate>();
            using (var cmd = DbConn.GetCommand(sqlText))
            {
                AddParameter(cmd, "@base_rate", baseCurRate);
                // Parameters are bound by index, so each name lines up with the currency at the
                // same position.
                for (int i = 0; i < currencyParameters.Count; i++)
                {
                    AddParameter(cmd, currencyParameters[i], currencies[i]);
                }
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new CurrencyRate()
                        {
                            Currency = Convert.ToString(reader["currency"]),
                            Rate = Convert.ToDouble(reader["rate"])
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Null becomes DBNull.Value, which ADO.NET providers need in order to send a SQL NULL.
        /// </summary>
        internal static void AddParameter(DbCommand cmd, string name, object value)
        {
            var parameter = cmd.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(parameter);
        }

        #endregion Exchange Rates

        #region Basic calculations and summaries

        public string CreateUniLossTables(string resultsTag)
        {
            // The name is the prefix plus the tag, e.g. tag "_r1" gives u_loss_r1; when _creator
            // is null nothing is created, but the name is still returned.
            var lossTableName = LossTableName(resultsTag);
            _creator?.CreateUniLossTable(lossTableName);
            return lossTableName;
        }

        public static string LossTableName(string resultsTag)
        {
            return UniLossPrefix + resultsTag;
        }

        /// <summary>
        /// Failures are logged and rolled back but not rethrown, so callers get no signal whether
        /// the table was removed.
        /// </summary>
        public void DeleteUniLossTables(string tableName)
        {
            var transaction = DbConn.GetTransaction();
            try
            {
                _creator.DeleteUniLossTable(transaction, tableName);

                transaction.Commit();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Loss table could not be deleted: " + tableName);
                transaction.Rollback();
            }
        }

        /// <summary>
        /// Builds summary tables from a raw loss table in one transaction and then drops the raw
        /// table. Table descriptions are returned only on SQL Server: LocId and All come first,
        /// then the requested resolutions.
        /// </summary>
        public List<AvailableTableInfo> CreateUniLossSummaries(string lossTable, string exposureTable, string countryCode,
            List<EnumResolution> summariesToGenerate)
        {
            var transaction = DbConn.GetTransaction();
            List<AvailableTableInfo> result = new List<AvailableTableInfo>();
            // A null list takes the defaults for the country code.
            if (summariesToGenerate == null)
            {
                summariesToGenerate = SummariesToDo[countryCode];
            }

            try
            {
                _creator.CreateLocIdSummaryFromRaw(transaction, lossTable, exposureTable);
                _creator.CreateSummaryTable(transaction, lossTable);
                
                // The summary function is fetched once and reused for every resolution.
                var locResultSummaryFunc = _creator.GetLocResultSummaryFunc();
                foreach (var resolutionToSummarise in summariesToGenerate)
                {
                    _creator.CreateSummaryTable(transaction, lossTable, exposureTable, resolutionToSummarise, countryCode, locResultSummaryFunc);
                }
                

                // The raw table is dropped inside the same transaction, so a failure in any
                // summary rolls back and leaves it in place.
                _creator.DeleteUniLossTable(transaction, lossTable);
                transaction.Commit();

            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Problem generating Summary Tables");
                transaction.Rollback();
                result.Clear();
                throw;
            }
            // Sizes and row counts are read only for SQL Server; other backends get an empty list.
            if (DbConn is SqlServerConduit)
            {
                result.Add(Accessor.LossTableSummaryInfo(EnumResolution.LocId,
                    TableNameConversions.LossToSummaryTableName(lossTable, EnumResolution.LocId), DbConn));
                result.Add(Accessor.LossTableSummaryInfo(EnumResolution.All,
                    TableNameConversions.LossToSummaryTableName(lossTable, EnumResolution.All), DbConn));
                result.AddRange(summariesToGenerate.Select(resolutionToSummarise =>
                    Accessor.LossTableSummaryInfo(resolutionToSummarise,
                        TableNameConversions.LossToSummaryTableName(lossTable, resolutionToSummarise), DbConn)));
            }
            
            return result;
        }

        /// <summary>
        /// Any brand other than these three writes nothing.
        /// </summary>
        public void FlushLosses(UniLossBuffer batchLosses, string tableName)
        {
            switch (_conduit.DbBrand)
            {
                case EnumDbBrand.SqlServer:
                    FlushLossesToSqlDb(batchLosses, tableName);
                    break;
                case EnumDbBrand.Sqlite:
                    FlushLossesToSqliteDb(batchLosses, tableName);
                    break;
                case EnumDbBrand.FlatFileWriter:
                    FlushLossesToFile(batchLosses, tableName);
                    break;
            }
        }

        /// <summary>
        /// Inserts the buffer row by row inside one transaction on a separately opened conduit,
        /// which is closed even when an insert fails; an empty buffer returns before any connection
        /// is opened.
        /// </summary>
        private void FlushLossesToSqliteDb(UniLossBuffer batchLosses, string tableName)
        {
            if (batchLosses.Length == 0)
            {
                return;
            }
            var conduit = _conduit.GetConduit();
            conduit.Open(false);
            try
            {
                using (var cmd = new SQLiteCommand(((SQLiteConnection)conduit.DbConnection)))
                {
                    using (var transaction =conduit.GetTransaction())
                    {
                        while (batchLosses.Read())
                        {
                            // VALUES is positional, so the table's columns must run event_id,
                            // origin_id, loc_id, currency, groundup, gross, year_num, sample_id;
                            // parameters match by name, so the order of the Add calls does not
                            // matter.
                            cmd.CommandText = $"INSERT INTO {tableName} VALUES (@event_id,@origin_id,@loc_id,@currency,@groundup,@gross,@year_num,@sample_id) ;";
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add(new SQLiteParameter("@origin_id", batchLosses.GetValue(batchLosses.GetOrdinal("origin_id"))));
                            cmd.Parameters.Add(new SQLiteParameter("@event_id", batchLosses.GetValue(batchLosses.GetOrdinal("event_id"))));
                            cmd.Parameters.Add(new SQLiteParameter("@loc_id", batchLosses.GetValue(batchLosses.GetOrdinal("loc_id"))));
                            cmd.Parameters.Add(new SQLiteParameter("@currency", batchLosses.GetValue(batchLosses.GetOrdinal("currency"))));
                            // The cast unboxes, so the buffer's groundup value must be a boxed
                            // float or this throws InvalidCastException.
                            cmd.Parameters.Add(new SQLiteParameter("@groundup", (float)batchLosses.GetValue(batchLosses.GetOrdinal("groundup"))));
                            cmd.Parameters.Add(new SQLiteParameter("@gross", batchLosses.GetValue(batchLosses.GetOrdinal("gross"))));
                            cmd.Parameters.Add(new SQLiteParameter("@year_num", batchLosses.GetValue(batchLosses.GetOrdinal("year_num"))));
                            cmd.Parameters.Add(new SQLiteParameter("@sample_id", batchLosses.GetValue(batchLosses.GetOrdinal("sample_id"))));
                            cmd.ExecuteNonQuery();

                        }
                        transaction.Commit();
                    }

                }
            }
            finally
            {
                conduit.Close();
            }
        }

        /// <summary>
        /// Streams the whole buffer as a data reader through the bulk copier into the named table,
        /// using a new conduit; an empty buffer returns before connecting.
        /// </summary>
        private void FlushLossesToSqlDb(UniLossBuffer batchLosses, string tableName)
        {
            if (batchLosses.Length == 0)
            {
                return;
            }
            var tempConduit = _conduit.GetConduit();
            tempConduit.Open(false);
            using (var bulkCopy = ((SqlServerConduit)tempConduit).GetBulkCopier())
            {
                bulkCopy.BulkCopyTimeout = BulkInsertTimeout;
                bulkCopy.DestinationTableName = tableName;
                bulkCopy.WriteToServer(batchLosses);
                bulkCopy.Close();
            }
            tempConduit.Close();
        }

        /// <summary>
        /// Appends one CSV line per row, in the order event_id, loc_id, sample_id, groundup, to a
        /// file named after the table in the temp directory; values are formatted with ToString, so
        /// number formatting follows the current culture.
        /// </summary>
        private void FlushLossesToFile(UniLossBuffer batchLosses, string tableName)
        {
            var conduit = new FileWriterConduit(Path.Combine(FileConduit.GetTempDir(), tableName));
            conduit.Open(false);
            while (batchLosses.Read())
            {
                string[] line = new string[4];
                line[0] =  batchLosses.GetValue(batchLosses.GetOrdinal("event_id")).ToString();
                line[1] = batchLosses.GetValue(batchLosses.GetOrdinal("loc_id")).ToString();
                line[2] = batchLosses.GetValue(batchLosses.GetOrdinal("sample_id")).ToString();
                line[3] = batchLosses.GetValue(batchLosses.GetOrdinal("groundup")).ToString();
                var sb = new StringBuilder(string.Join(",", line));
                conduit.AppendLine(sb);
            }
            conduit.Close();
        }

        /// <summary>
        /// Creates the final table named from resultsTag alone, then merges each tag's partial
        /// output into it; e.g. results tag "_r1" and tag "_3" merge u_loss_r1_3 into u_loss_r1.
        /// </summary>
        public string CombinePartialResults(string resultsTag, ConcurrentBag<string> tags)
        {
            

            var finalTable = CreateUniLossTables(resultsTag);
            switch (_conduit.DbBrand)
            {
                case EnumDbBrand.SqlServer:
                    CombinePartialResultsSqlDb(resultsTag, tags, finalTable);
                    break;
                case EnumDbBrand.Sqlite:
                    CombinePartialResultsSqliteDb(resultsTag, tags, finalTable);
                    break;
                case EnumDbBrand.FlatFileWriter:
                    CombinePartialResultsFile(resultsTag, tags, finalTable);
                    break;
            }
            return finalTable;
        }

        /// <summary>
        /// One batch per tag inserts all rows under a table lock and then drops the partial table,
        /// so a failure partway leaves the earlier parts already merged and gone.
        /// </summary>
        private void CombinePartialResultsSqlDb(string resultsTag, ConcurrentBag<string> tags,  string finalTable)
        {
            var script = tags.Select(tag => " insert into dbo." + finalTable + " WITH (TABLOCK) SELECT * FROM dbo." +
                                            LossTableName(resultsTag + tag) + "; drop table " +
                                            LossTableName(resultsTag + tag));
            foreach (var sql in script)
            {
                using (var cmd = DbConn.GetCommand(sql))
                {
                    cmd.CommandTimeout = TableCombineTimeOut;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        private void CombinePartialResultsSqliteDb(string resultsTag, ConcurrentBag<string> tags, string finalTable)
        {
            // Each part lives in its own database file, named as the main data source path with
            // the tag appended, and is attached under the alias db plus the tag; attach, copy and
            // detach run as one command per tag.
            string attachCmd = "ATTACH DATABASE  \"{0}\" as db{1}; ";
            string combineCmd = " INSERT INTO {0} SELECT * FROM db{1}.{2};";
            string detachCmd = "DETACH DATABASE db{0}";
            foreach (var tag in tags)
            {
                string upsert = string.Format(attachCmd, ((SqliteServerConduit)DbConn).GetDataSource() + tag, tag);
                upsert += string.Format(combineCmd, finalTable, tag, LossTableName(resultsTag + tag));
                upsert += string.Format(detachCmd, tag);
                using (var cmd = DbConn.GetCommand(upsert))
                {
                    cmd.CommandTimeout = TableCombineTimeOut;
                    cmd.ExecuteNonQuery();
                }
            }

            // Built once after all parts are inserted, on event_id and loc_id, so the inserts
            // above do not maintain it.
            string createIndex = "CREATE INDEX " + finalTable + "_event_id_origin_id_idx ON " + finalTable + " (event_id, loc_id);";
            using (var cmd = DbConn.GetCommand(createIndex))
            {
                cmd.ExecuteNonQuery();
            }
        }

        private void CombinePartialResultsFile(string resultsTag, ConcurrentBag<string> tags, string finalTable)
        {
            // The merged file goes in the directory of the path in the connection string, while
            // parts are read from the temp directory where FlushLossesToFile wrote them.
            var workingDir = Path.GetDirectoryName(_conduit.ConnectionString);
            var tempDir = FileConduit.GetTempDir();
            using (var output = File.Create(Path.Combine(workingDir, finalTable)))
            {
                MemoryStream ms = new MemoryStream();
                StreamWriter writer = new StreamWriter(ms);
                // The header is written once; parts carry no header of their own and are appended
                // byte for byte in the bag's enumeration order, which is not fixed.
                writer.Write("event_id,item_id,sidx,loss" + Environment.NewLine);
                writer.Flush();
                ms.Position = 0;
                ms.CopyTo(output);
                var filenames = tags.Select(tag => LossTableName(resultsTag + tag));
                foreach (var filename in filenames)
                {
                    using (var inputStream = File.OpenRead(Path.Combine(tempDir, filename)))
                    {
                        inputStream.CopyTo(output);
                    }
                    // Each part file is deleted right after it is copied.
                    File.Delete(Path.Combine(tempDir, filename));
                }
            }
        }

        /// <summary>
        /// Drops every partial table with the backend's own drop statement; the final table is left
        /// alone.
        /// </summary>
        public void CleanupPartialResults(string resultsTag, ConcurrentBag<string> tags)
        {
            var tableNames = tags.Select(tag => LossTableName(resultsTag + tag));
            foreach (var tableName in tableNames)
            {
                using (var cmd = DbConn.GetCommand(DbConn.DropTableSql(tableName)))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Only a SQL Server connection gets a CHECKPOINT; on other backends this does nothing.
        /// </summary>
        public void CheckPoint()
        {
            if (DbConn.DbConnection is SqlConnection)
            {
                using (var cmd = DbConn.GetCommand("CHECKPOINT"))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }


        #endregion Basic calculations and summaries
    }

    /// <summary>
    /// Describes one generated summary table by resolution, name, size and row count, as filled by
    /// LossTableSummaryInfo.
    /// </summary>
    public class AvailableTableInfo
    {
        public EnumResolution Resolution { get; set; }
        public string Name { get; set; }
        public double Size { get; set; }
        public long NumRows { get; set; }
    }
}
