/*
 * Provides a database-specific base for creating, filling and dropping result and exposure-summary
 * tables. `Get` picks the SQL Server or SQLite subclass from the live connection type, and the
 * subclasses supply the SQL through the abstract members. Summary tables are built in a fixed
 * order: create the table, accumulate at the target resolution, then disaggregate from other
 * resolutions chosen by level and country. `SummaryFunc` carries either the location or the
 * structure SQL builders into that one shared routine. A registry table, `portfolio_summaries`,
 * records which exposure id and resolution pairs already have a summary, so population can be
 * skipped or the tables dropped later.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using NLog;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Accessors
{
    public abstract class Creator
    {
        /// <summary>
        /// Holds one return-period row derived by `GetAllEventAris` or `GetAnnualAris`. `Rank` is
        /// the loop position from 1 to the year count, and `Ari` is the year count divided by that
        /// rank. `DistToInt` is the rounded ARI plus the distance to it. Only entries that share a
        /// rounded key are compared by it, so in effect it measures closeness to a whole ARI.
        /// </summary>
        protected struct AepInfo
        {
            public long Rank;
            public double Ari;
            public double DistToInt;
            public double Aep;
            public long AnnualRank;
        }
        
        private static readonly Logger Logger = LogManager.GetLogger("Creator");

        /// <summary>
        /// The connection shared by every command this class builds. Each method either opens its
        /// own transaction on it or joins one passed in by the caller.
        /// </summary>
        protected readonly ConduitBase DbConnection;

        /// <summary>
        /// Registry of summaries already built, keyed by exposure id and resolution byte. It is
        /// read by `UniExposureSummaryExists` and `ExposureSummaryTables`, and rows are removed by
        /// `DeleteUniPortfolioTables`.
        /// </summary>
        protected readonly string PortfolioSummaryTableName = "portfolio_summaries";

        /// <summary>
        /// `CommandTimeout` is measured in seconds, so this allows about 11.6 days for each
        /// long-running create or insert.
        /// </summary>
        protected const int LossCreationTimeout = 1000000;

        /// <summary>
        /// A shared static list of four cover gross column names. Because it is a mutable `List`, a
        /// change made through one reference is seen by every user of the field.
        /// </summary>
        public static readonly List<string> DefaultCoverGrossColumns = new List<string>()
        {
            "building_gross",
            "contents_gross",
            "bi_gross",
            "motor_gross",
        };

        /// <summary>
        /// `VerifyAriFilterTables` calls this twice in one transaction: first with `isAnnualTable`
        /// false, then true.
        /// </summary>
        protected abstract void CreateAriFilterTable(DbTransaction transaction, long noYears, bool isAnnualTable);
        internal abstract string CreateStructureTable(DbTransaction trans, string tableName);
        internal abstract void CreateLocIdSummaryFromRaw(DbTransaction trans, string lossTable, string exposureTable);
        internal abstract void CreateSummaryTable(DbTransaction trans, string lossTable);
        /// <summary>
        /// This member, `AccumulationSql` and `DisaggregationSql` are bundled by
        /// `GetLocResultSummaryFunc` for the shared `CreateSummaryTable` routine. The three
        /// structure variants below are bundled by `GetStructureResultSummaryFunc`.
        /// </summary>
        protected abstract string CreateSummaryTableSql(string lossTable, EnumResolution summaryLevel);
        internal abstract string AccumulationSql(string lossTable, string exposureTable, EnumResolution resolution);
        internal abstract string DisaggregationSql(string lossTable, string exposureTable, string countryCode, EnumResolution fromRes, EnumResolution toRes);
        internal abstract string CreateStructureSummaryTableSql(string lossTable, EnumResolution summaryLevel);
        internal abstract string StructureAccumulationSql(string lossTable, string exposureSql, EnumResolution resolution);
        internal abstract string StructureDisaggregationSql(string lossTable, string exposureSql, string countryCode, EnumResolution fromRes, EnumResolution toRes);
        internal abstract void CreateUniExposureTable(DbTransaction trans, string tableName);
        internal abstract void CreateUniCoverageTable(DbTransaction trans, string tableName);
        protected abstract void CreateUniExposureSummaryTable();
        protected abstract void PopulateUniExposureSummary(string exposureTableName, EnumResolution summaryLevel);
        /// <summary>
        /// This member and `ExposureDisaggregationSql` supply the insert statements that
        /// `PopulateUniExposureSummaryTable` runs in its own transaction.
        /// </summary>
        protected abstract string ExposureAccumulationSql(string coverTable, string exposureTable, EnumResolution summaryLevel, string countryCode);
        protected abstract string ExposureDisaggregationSql(string coverTable, string exposureTable, string countryCode, EnumResolution fromRes, EnumResolution toRes);
        internal abstract void CreateUniLossTable(string tableName);
        internal abstract void PurgeIncompletePartialResults(string tablePrefix);
        public abstract void CreateAggregateStructureAnnualLossTable(DbTransaction transaction, string structureLossName, string aggregateAnnualLossTableName);
        public abstract void CreateStructureEventLossTable(DbTransaction transaction, string structureEventLossTableName);
        internal abstract void CreateRankedStructureTable(DbTransaction transaction, string structureLossName, string reinsTableName);
        public abstract void CreateAggregateEventLossTable(DbTransaction transaction, string unionEventSelect, string aggregateEventLossTableName, long noYears, List<string> coverGrossColumns);

        /// <summary>
        /// Chooses the subclass from the runtime type of the underlying ADO.NET connection. A
        /// `FileConduit` yields null rather than a creator, so callers must handle that case. Any
        /// other connection type throws `NotImplementedException`, with the connection string in
        /// the message.
        /// </summary>
        public static Creator Get(ConduitBase dbConn = null)
        {
            if (dbConn is FileConduit) return null;

            if (dbConn.DbConnection is System.Data.SqlClient.SqlConnection)
            {
                return new CreatorSql(dbConn);
            }

            if (dbConn.DbConnection is System.Data.SQLite.SQLiteConnection)
            {
                return new CreatorSqlite(dbConn);
            }

            throw new NotImplementedException("Table creator for this type of resource is not currently supported: " + dbConn.ConnectionString);
        }

        public Creator(ConduitBase dbConnection)
        {
            DbConnection = dbConnection;
        }

        /// <summary>
        /// A null or empty name is a no-op. The drop runs without an explicit transaction, so it
        /// takes effect at once.
        /// </summary>
        internal void DeleteUnknownTable(string unknownTableName)
        {
            if (String.IsNullOrEmpty(unknownTableName))
            {
                return;
            }

            string dropSql = DbConnection.DropTableSql(unknownTableName);

            using (var cmd = DbConnection.GetCommand(dropSql))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Opens its own transaction for the single drop and commits it. Nothing is committed if
        /// `ExecuteNonQuery` throws.
        /// </summary>
        internal void DeleteStructureTables(string layerTableName)
        {
            DbTransaction trans = DbConnection.GetTransaction();

            string dropSql = DbConnection.DropTableSql(layerTableName);

            using (var cmd = DbConnection.GetCommand(dropSql))
            {
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }

            trans.Commit();
        }

        /// <summary>
        /// Derives the annual and structure table names from the event table name, then drops all
        /// three tables in one batch and one transaction. The statements are concatenated without a
        /// separator, so each `DropTableSql` result must be a complete statement that can be
        /// followed directly by another.
        /// </summary>
        internal void DeleteStructureAggregateTables(string eventTableName)
        {
            DbTransaction trans = DbConnection.GetTransaction();

            string annualTableName = TableNameConversions.StructureEventToAnnualTableName(eventTableName);
            string structureTableName = TableNameConversions.ReinsuranceEventToStructureTableName(eventTableName);

            string dropSql = string.Empty;
            dropSql += DbConnection.DropTableSql(structureTableName);
            dropSql += DbConnection.DropTableSql(eventTableName);
            dropSql += DbConnection.DropTableSql(annualTableName);

            using (var cmd = DbConnection.GetCommand(dropSql))
            {
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }

            trans.Commit();
        }

        internal void DeleteAggregateResultTables(string aggregateEventTableName)
        {
            DbTransaction trans = DbConnection.GetTransaction();

            // `Replace` changes every occurrence of the marker. For example, `agg_event_5` becomes
            // `agg_annual_5`, while a name without `_event_` is left unchanged.
            var aggregateAnnualTableName = aggregateEventTableName.Replace("_event_", "_annual_");

            var dropSql = string.Empty;
            // Drops the event table, three suffixed companion tables and the annual table in one
            // batch. They are committed together.
            dropSql += DbConnection.DropTableSql(aggregateEventTableName);
            dropSql += DbConnection.DropTableSql(aggregateEventTableName + "_angraphc");
            dropSql += DbConnection.DropTableSql(aggregateEventTableName + "_aagc");
            dropSql += DbConnection.DropTableSql(aggregateEventTableName + "_agevtc");
            dropSql += DbConnection.DropTableSql(aggregateAnnualTableName);

            using (var cmd = DbConnection.GetCommand(dropSql))
            {
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }

            trans.Commit();
        }

        /// <summary>
        /// Like `DeleteStructureTables`, but public and with the drop SQL built before the
        /// transaction opens.
        /// </summary>
        public void DeleteAvailableResultTable(string tableName)
        {
            var dropSql = DbConnection.DropTableSql(tableName);

            var trans = DbConnection.GetTransaction();

            using (var cmd = DbConnection.GetCommand(dropSql))
            {
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }

            trans.Commit();
        }

        /// <summary>
        /// Only the event-based filter table for this year count is checked. If it is missing, both
        /// it and the annual table are created, so the annual table's presence is assumed to follow
        /// from the event table's.
        /// </summary>
        internal void VerifyAriFilterTables(long noYears)
        {
            var trans = DbConnection.GetTransaction();

            if (!DbConnection.TableExists(trans, GetAriFilterTableName(noYears)))
            {
                CreateAriFilterTable(trans, noYears, false);
                CreateAriFilterTable(trans, noYears, true);
            }

            trans.Commit();
        }

        /// <summary>
        /// Maps each whole ARI to the rank whose exact ARI lies nearest to it, using an exponential
        /// AEP. An entry is only added under a new key if its `AnnualRank` differs from every entry
        /// already kept. For noYears = 10, rank 4 gives ARI 2.5, which `Math.Round` (half to even)
        /// rounds to key 2. Its AEP is 1 − e^−0.4 ≈ 0.33, so its `AnnualRank` is 3, already held by
        /// rank 3, and it is skipped. Rank 5 then takes key 2, and ranks 7–10 successively claim
        /// key 1. The result keys 10, 5, 3, 2 and 1 to ranks 1, 2, 3, 5 and 10. Zero or negative
        /// noYears gives an empty map.
        /// </summary>
        protected static Dictionary<int, AepInfo> GetAllEventAris(long noYears)
        {
            var adict = new Dictionary<int, AepInfo>();
            for (long l = 1; l <= noYears; l++)
            {
                var aep = new AepInfo
                {
                    Rank = l,
                    Ari = (double)noYears / (double)l
                };

                double aridb = Math.Round(aep.Ari);
                int arii = (int)aridb;

                // Within one key the rounded value `aridb` is identical, so comparing `DistToInt`
                // compares only the fractional distance.
                aep.DistToInt = aridb + Math.Abs(aep.Ari - aridb);
                
                aep.Aep = 1 - Math.Exp(-(double)l / (double)noYears);
                aep.AnnualRank = (int)Math.Round((double)noYears * aep.Aep);

                // Replacing an existing key does not recheck `AnnualRank` uniqueness. The check
                // applies only when a key is first added.
                if (adict.ContainsKey(arii))
                {
                    if (aep.DistToInt < adict[arii].DistToInt)
                    {
                        adict[arii] = aep;
                    }
                }
                else if (adict.Values.All(a => a.AnnualRank != aep.AnnualRank))
                {
                    adict.Add(arii, aep);
                }
            }

            return adict;
        }

        /// <summary>
        /// Same nearest-rank selection as `GetAllEventAris`, but the AEP is simply rank divided by
        /// noYears. That makes `AnnualRank` equal the rank, and no uniqueness filter is applied.
        /// For noYears = 10, rank 4 (ARI 2.5) first takes key 2, and then rank 5 (ARI exactly 2)
        /// replaces it.
        /// </summary>
        protected static Dictionary<int, AepInfo> GetAnnualAris(long noYears)
        {
            AepInfo aep;
            double aridb;
            int arii;
            var adict = new Dictionary<int, AepInfo>();
            for (long l = 1; l <= noYears; l++)
            {
                aep = new AepInfo
                {
                    Rank = l,
                    Ari = (double)noYears / (double)l
                };

                aridb = Math.Round(aep.Ari);
                arii = (int)aridb;

                aep.DistToInt = aridb + Math.Abs(aep.Ari - aridb);

                aep.Aep = (double)l / (double)noYears;
                aep.AnnualRank = (int)Math.Round((double)noYears * aep.Aep);

                if (adict.ContainsKey(arii))
                {
                    if (aep.DistToInt < adict[arii].DistToInt)
                    {
                        adict[arii] = aep;
                    }
                }
                else
                {
                    adict.Add(arii, aep);
                }
            }

            return adict;
        }

        /// <summary>
        /// The year count is embedded in the name, so each simulation length has its own filter
        /// table. `VerifyAriFilterTables` tests for this name.
        /// </summary>
        public static string GetAriFilterTableName(long noYears)
        {
            return "int_ari_filter_" + noYears;
        }

        public static string GetAnnualAriFilterTableName(long noYears)
        {
            return "int_annual_ari_filter_" + noYears;
        }

        /// <summary>
        /// Runs entirely in the caller's transaction and never commits, so the caller owns the
        /// outcome. The table is created first, then the accumulation insert, then any
        /// disaggregation inserts, all with the long timeout.
        /// </summary>
        internal void CreateSummaryTable(DbTransaction trans, string lossTable, string exposureTable, EnumResolution summaryLevel, string countryCode, SummaryFunc funcs)
        {
            string createSql = funcs.SummaryTableCreateSqlFunc(lossTable, summaryLevel);
            
            using (var cmd = DbConnection.GetCommand(createSql))
            {
                cmd.Transaction = trans;
                cmd.CommandTimeout = LossCreationTimeout;
                cmd.ExecuteNonQuery();
            }

            // The accumulation insert always runs first. Disaggregation inserts are appended after
            // it in the order the switch adds them.
            List<string> insertSqls = new List<string>()
            {
                funcs.AccumulationSqlFunc(lossTable, exposureTable, summaryLevel),
            };

            // Each supported level adds disaggregations from the other resolutions as `fromRes`,
            // with `summaryLevel` as `toRes`. Every branch then jumps to the shared execution
            // block. For example, Postcode with "au" runs three inserts: accumulation, then from
            // Cresta, then from IcaZone. Postcode for a country other than "nz" or "au" runs only
            // the accumulation.
            switch (summaryLevel)
            {
                case EnumResolution.Postcode:
                    if (countryCode == "nz")
                    {
                        insertSqls.Add(funcs.DisaggregationSqlFunc(lossTable, exposureTable, countryCode, EnumResolution.Cresta, summaryLevel));
                    }
                    else if (countryCode == "au")
                    {
                        insertSqls.Add(funcs.DisaggregationSqlFunc(lossTable, exposureTable, countryCode, EnumResolution.Cresta, summaryLevel));
                        insertSqls.Add(funcs.DisaggregationSqlFunc(lossTable, exposureTable, countryCode, EnumResolution.IcaZone, summaryLevel));
                    }
                    // `goto case` is needed because C# forbids falling through into the next
                    // non-empty case. It sends every branch to the one execution loop.
                    goto case EnumResolution.Catchment;
                case EnumResolution.Cresta:
                    if (countryCode == "nz")
                    {
                        insertSqls.Add(funcs.DisaggregationSqlFunc(lossTable, exposureTable, countryCode, EnumResolution.Postcode, summaryLevel));
                    }
                    else if (countryCode == "au")
                    {
                        insertSqls.Add(funcs.DisaggregationSqlFunc(lossTable, exposureTable, countryCode, EnumResolution.Postcode, summaryLevel));
                        insertSqls.Add(funcs.DisaggregationSqlFunc(lossTable, exposureTable, countryCode, EnumResolution.IcaZone, summaryLevel));
                    }
                    goto case EnumResolution.Catchment;
                // BeeHive, IcaZone and State add their disaggregations regardless of
                // `countryCode`.
                case EnumResolution.BeeHive:
                    insertSqls.Add(funcs.DisaggregationSqlFunc(lossTable, exposureTable, countryCode, EnumResolution.Postcode, summaryLevel));
                    insertSqls.Add(funcs.DisaggregationSqlFunc(lossTable, exposureTable, countryCode, EnumResolution.Cresta, summaryLevel));
                    goto case EnumResolution.Catchment;
                case EnumResolution.IcaZone:
                    insertSqls.Add(funcs.DisaggregationSqlFunc(lossTable, exposureTable, countryCode, EnumResolution.Postcode, summaryLevel));
                    insertSqls.Add(funcs.DisaggregationSqlFunc(lossTable, exposureTable, countryCode, EnumResolution.Cresta, summaryLevel));
                    goto case EnumResolution.Catchment;
                case EnumResolution.State:
                    insertSqls.Add(funcs.DisaggregationSqlFunc(lossTable, exposureTable, countryCode, EnumResolution.Postcode, summaryLevel));
                    insertSqls.Add(funcs.DisaggregationSqlFunc(lossTable, exposureTable, countryCode, EnumResolution.Cresta, summaryLevel));
                    insertSqls.Add(funcs.DisaggregationSqlFunc(lossTable, exposureTable, countryCode, EnumResolution.IcaZone, summaryLevel));
                    goto case EnumResolution.Catchment;
                // These four levels add nothing beyond accumulation and serve as the shared target
                // that runs every collected statement.
                case EnumResolution.Catchment:
                case EnumResolution.Ccd:
                case EnumResolution.Todofuken:
                case EnumResolution.Shikuchoson:
                    foreach (var sql in insertSqls)
                    {
                        using (var cmd = DbConnection.GetCommand(sql))
                        {
                            cmd.Transaction = trans;
                            cmd.CommandTimeout = LossCreationTimeout;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    break;
                case EnumResolution.LatLong:
                case EnumResolution.Latitude:
                case EnumResolution.Longitude:
                case EnumResolution.Code:
                case EnumResolution.VolcanoGrid:
                case EnumResolution.Country:
                // When this throws, the table has already been created inside `trans`. Whether it
                // remains depends on how the caller ends that transaction.
                default:
                    throw new ArgumentOutOfRangeException("summaryLevel");
            }
        }

        /// <summary>
        /// Returns the text that follows a JOIN keyword, so the caller's SQL must alias the
        /// exposure side as `e`. The mapping table `&lt;from&gt;_to_&lt;to&gt;` lives in the
        /// country's model database. For countries other than "nz", a mapping row matches either
        /// the exposure's `lob_id` exactly, or is the `lob_id` 0 row whose `lobs` bitmask lacks bit
        /// 2^`lob_id`. For example, `lob_id` 3 falls back to the row-0 mapping when bit 8 of `lobs`
        /// is clear.
        /// </summary>
        protected string DisaggregationJoin(string countryCode, EnumResolution fromRes, EnumResolution toRes)
        {
            var mappingTable = DbConnection.MakeMultipartIdentifier(Countries.ModelDb[countryCode], ResolutionLookup.ToDbColumnName(fromRes) + "_to_" + ResolutionLookup.ToDbColumnName(toRes));
            if (countryCode == "nz")
            {
                return mappingTable + " c on e." + ResolutionLookup.ToUniScaleId(fromRes) + " = c." + ResolutionLookup.ToDbColumnName(fromRes);
            }

            return mappingTable + " c on e." + ResolutionLookup.ToUniScaleId(fromRes) + " = c." + ResolutionLookup.ToDbColumnName(fromRes) + "  and (e.lob_id = c.lob_id or (c.lobs&POWER(2,e.lob_id) = 0 and c.lob_id = 0)) ";
        }

        /// <summary>
        /// Population is skipped when the registry already lists this exposure id and resolution,
        /// so repeated calls do not insert twice.
        /// </summary>
        internal void CreateUniExposureSummaryTable(string exposureTableName, EnumResolution resolution)
        {
            CreateUniExposureSummaryTable();

            bool exists = UniExposureSummaryExists(TableNameConversions.ExposureToId(exposureTableName), resolution);

            if (!exists)
            {
                PopulateUniExposureSummary(exposureTableName, resolution);
            }
        }

        /// <summary>
        /// Uses the same level and country branching as `CreateSummaryTable`, but builds exposure
        /// inserts and creates no table. It opens and commits its own transaction. An unsupported
        /// level throws before any transaction is opened.
        /// </summary>
        protected void PopulateUniExposureSummaryTable(string coverTable, string exposureTable, EnumResolution summaryLevel, string countryCode)
        {
            List<string> insertSqls = new List<string>()
            {
                ExposureAccumulationSql(coverTable, exposureTable, summaryLevel, countryCode),
            };

            switch (summaryLevel)
            {
                case EnumResolution.Postcode:
                    if (countryCode == "nz")
                    {
                        insertSqls.Add(ExposureDisaggregationSql(coverTable, exposureTable, countryCode, EnumResolution.Cresta, summaryLevel));
                    }
                    else if (countryCode == "au")
                    {
                        insertSqls.Add(ExposureDisaggregationSql(coverTable, exposureTable, countryCode, EnumResolution.Cresta, summaryLevel));
                        insertSqls.Add(ExposureDisaggregationSql(coverTable, exposureTable, countryCode, EnumResolution.IcaZone, summaryLevel));
                    }
                    goto case EnumResolution.Catchment;
                case EnumResolution.Cresta:
                    if (countryCode == "nz")
                    {
                        insertSqls.Add(ExposureDisaggregationSql(coverTable, exposureTable, countryCode, EnumResolution.Postcode, summaryLevel));
                    }
                    else if (countryCode == "au")
                    {
                        insertSqls.Add(ExposureDisaggregationSql(coverTable, exposureTable, countryCode, EnumResolution.Postcode, summaryLevel));
                        insertSqls.Add(ExposureDisaggregationSql(coverTable, exposureTable, countryCode, EnumResolution.IcaZone, summaryLevel));
                    }
                    goto case EnumResolution.Catchment;
                case EnumResolution.BeeHive:
                    insertSqls.Add(ExposureDisaggregationSql(coverTable, exposureTable, countryCode, EnumResolution.Postcode, summaryLevel));
                    insertSqls.Add(ExposureDisaggregationSql(coverTable, exposureTable, countryCode, EnumResolution.Cresta, summaryLevel));
                    goto case EnumResolution.Catchment;
                case EnumResolution.IcaZone:
                    insertSqls.Add(ExposureDisaggregationSql(coverTable, exposureTable, countryCode, EnumResolution.Postcode, summaryLevel));
                    insertSqls.Add(ExposureDisaggregationSql(coverTable, exposureTable, countryCode, EnumResolution.Cresta, summaryLevel));
                    goto case EnumResolution.Catchment;
                case EnumResolution.State:
                    insertSqls.Add(ExposureDisaggregationSql(coverTable, exposureTable, countryCode, EnumResolution.Postcode, summaryLevel));
                    insertSqls.Add(ExposureDisaggregationSql(coverTable, exposureTable, countryCode, EnumResolution.Cresta, summaryLevel));
                    insertSqls.Add(ExposureDisaggregationSql(coverTable, exposureTable, countryCode, EnumResolution.IcaZone, summaryLevel));
                    goto case EnumResolution.Catchment;
                case EnumResolution.Catchment:
                case EnumResolution.Ccd:
                case EnumResolution.Todofuken:
                case EnumResolution.Shikuchoson:
                    // All collected inserts commit together, so a failure partway leaves none of
                    // them committed by this method.
                    var trans = DbConnection.GetTransaction();
                    foreach (var sql in insertSqls)
                    {
                        using (var cmd = DbConnection.GetCommand(sql))
                        {
                            cmd.Transaction = trans;                            
                            cmd.CommandTimeout = LossCreationTimeout;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    trans.Commit();
                    break;
                case EnumResolution.LatLong:
                case EnumResolution.Latitude:
                case EnumResolution.Longitude:
                case EnumResolution.Code:
                case EnumResolution.VolcanoGrid:
                case EnumResolution.Country:
                default:
                    throw new ArgumentOutOfRangeException("summaryLevel");
            }
        }

        /// <summary>
        /// Runs the subclass setup before querying the registry. A match requires both the numeric
        /// id and the resolution stored as its byte value. Any count above zero counts as existing.
        /// </summary>
        internal bool UniExposureSummaryExists(int exposureId, EnumResolution resolution)
        {
            CreateUniExposureSummaryTable();

            string sql = "SELECT COUNT(*) FROM " + PortfolioSummaryTableName + " WHERE id=" + exposureId + " AND resolution=" + (byte)resolution;

            int recCount;
            using (var cmd = DbConnection.GetCommand(sql))
            {
                recCount = Convert.ToInt32(cmd.ExecuteScalar());
            }

            return recCount > 0;
        }

        /// <summary>
        /// Returns one aggregate table name per registry row for this exposure id, converting each
        /// stored resolution back to the enum. Duplicate rows produce duplicate names, and no rows
        /// gives an empty list.
        /// </summary>
        internal List<string> ExposureSummaryTables(string exposureTableName)
        {
            CreateUniExposureSummaryTable();

            var aggTables = new List<string>();

            int id = TableNameConversions.ExposureToId(exposureTableName);

            string sql = "SELECT * FROM " + PortfolioSummaryTableName + " WHERE id = " + id;

            using (var cmd = DbConnection.GetCommand(sql))
            using (DbDataReader queryResults = cmd.ExecuteReader())
            {
                while (queryResults.Read())
                {
                    aggTables.Add(TableNameConversions.ExposureToAggregateTableName(exposureTableName, (EnumResolution) Convert.ToInt32(queryResults["resolution"])));
                }
            }

            return aggTables;
        }

        internal void DeleteUniPortfolioTables(string exposureTableName)
        {
            // The summary table list is read before the transaction opens, on a separate command
            // outside it.
            var summaryTables = ExposureSummaryTables(exposureTableName);
            var trans = DbConnection.GetTransaction();

            // One batch drops the exposure table, its cover table and every registered summary
            // table, then deletes the registry rows. Everything is committed as a unit.
            string sql = DbConnection.DropTableSql(exposureTableName);
            sql += DbConnection.DropTableSql(TableNameConversions.ExposureToCoverTableName(exposureTableName));
            foreach (var summaryTable in summaryTables)
            {
                sql += DbConnection.DropTableSql(summaryTable);
            }

            sql += "DELETE FROM " + PortfolioSummaryTableName + " WHERE id = " + TableNameConversions.ExposureToId(exposureTableName) + ";";

            using (var cmd = DbConnection.GetCommand(sql))
            {
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }

            trans.Commit();
        }

        /// <summary>
        /// Joins the caller's transaction and leaves committing to the caller. A null or empty name
        /// does nothing.
        /// </summary>
        internal void DeleteUniLossTable(DbTransaction trans, string lossTableName)
        {
            if (String.IsNullOrEmpty(lossTableName))
            {
                return;
            }

            string dropSql = DbConnection.DropTableSql(lossTableName);

            using (var cmd = DbConnection.GetCommand(dropSql))
            {
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The delegates are bound to this instance, so `CreateSummaryTable` produces SQL for the
        /// same database type as the creator that built this bundle.
        /// </summary>
        internal SummaryFunc GetLocResultSummaryFunc()
        {
            return new SummaryFunc()
            {
                SummaryTableCreateSqlFunc = CreateSummaryTableSql,
                AccumulationSqlFunc = AccumulationSql,
                DisaggregationSqlFunc = DisaggregationSql
            };
        }

        /// <summary>
        /// Supplies the structure-level SQL builders, so the same `CreateSummaryTable` routine
        /// serves structure results unchanged.
        /// </summary>
        internal SummaryFunc GetStructureResultSummaryFunc()
        {
            return new SummaryFunc()
            {
                SummaryTableCreateSqlFunc = CreateStructureSummaryTableSql,
                AccumulationSqlFunc = StructureAccumulationSql,
                DisaggregationSqlFunc = StructureDisaggregationSql
            };
        }
    }

    /// <summary>
    /// Three delegates matching the abstract SQL builders' signatures. `DisaggregationSqlFunc`
    /// takes loss table, exposure table or SQL, country code, source resolution and target
    /// resolution, in that order.
    /// </summary>
    internal class SummaryFunc
    {
        public Func<string, EnumResolution, string> SummaryTableCreateSqlFunc;
        public Func<string, string, EnumResolution, string> AccumulationSqlFunc;
        public Func<string, string, string, EnumResolution, EnumResolution, string> DisaggregationSqlFunc;
    }
}
