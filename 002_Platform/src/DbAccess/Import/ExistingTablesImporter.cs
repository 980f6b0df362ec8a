/*
 * Copies an existing event loss table from a foreign database into a newly created structure
 * aggregate. Import first creates the new aggregate and reads the source aggregate's header row
 * for base currency, simulation years and settings. It then streams every source row into a
 * DataTable shaped like the new event table and hands the rows to InsertExposureRows in batches.
 * Finally it finalises the table and returns a single completion record, reporting progress at 0,
 * 5, 95 and 100 percent.
 */
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.DbAccess.Reinsurance.REP3;
using Risk.Platform.Logic;
using System;
using System.Collections.Generic;
using System.Data;

namespace Risk.Platform.DbAccess.Import
{
    /// <summary>
    /// Imports existing event loss tables for reinsurance
    /// </summary>
    public class ExistingTablesImporter : ImporterBase
    {
        /// <summary>
        /// Both source queries run through this conduit, and its database name is used in the
        /// result note.
        /// </summary>
        private readonly ConduitBase _sourceConduit;
        private readonly string _sourceTable;
        private readonly int _sourceId;
        private readonly IEnumerable<CurrencyRate> _exchangeRates;
        private const int BulkRowInsertSize = 10000;

        public ExistingTablesImporter(ImportJobSpec job) : base(job)
        {
            _sourceConduit = job.ForeignConduitService.GetConduit();
            // The job's table name is converted to a structure table name, and that name is the
            // table the rows are read from.
            _sourceTable = TableNameConversions.ReinsuranceEventToStructureTableName(job.TableName);
            _sourceId = job.SourceId;
            _exchangeRates = job.ExchangeRates;
        }

        public override ImportCompleteAggregateOutput Import()
        {
            var importStructTemplate = new StructureAggregateCreationParams { ExchangeRates = _exchangeRates };
            // The new aggregate's Id names the target event table and is returned as the
            // completion's EntityId.
            var rslts = TreeViewItemCreator.CreateNewStructureAggregateImport(importStructTemplate, CancelTokenSrc);
            AddProgressReporter(rslts.ProgressReporter);

            Progress = 0;
            var startJobStamp = DateTime.Now;

            string importBaseCurrency;
            int simulationYears;
            string serialisedSettings;
            // Only the first row for the source id is read; its three values are passed straight
            // into the completion record.
            using (var selectCmd = _sourceConduit.GetCommand($"SELECT * from structure_aggregates where id = {_sourceId}"))
            using (var reader = selectCmd.ExecuteReader())
            {
                reader.Read();
                importBaseCurrency = Convert.ToString(reader["base_currency"]);
                simulationYears = Convert.ToInt32(reader["simulation_years"]);
                serialisedSettings = Convert.ToString(reader["settings"]);
            }
            // The target event table is created from the new aggregate's Id before any rows are
            // copied.
            string structEventTableName = DbAccessor.CreateStructureEventTable(rslts.StructureAggregate.Id);


            // The adapter is used only for FillSchema, so the DataTable gets the target table's
            // columns and NewRow produces matching rows without loading any data.
            var adapter = DbConn.GetSelectAdapter($"SELECT * FROM {structEventTableName}");
            DataTable structSchemaTbl = new DataTable();
            adapter.FillSchema(structSchemaTbl, SchemaType.Mapped);

            Progress = 5;
            int rowCount = 0;
            using (var selectCmd = _sourceConduit.GetCommand($"SELECT * from {_sourceTable}"))
            using (var reader = selectCmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Nine columns are copied by name, so the source and target tables must both
                    // have columns with these names.
                    DataRow newRow = structSchemaTbl.NewRow();
                    newRow["country_code"] = reader["country_code"];
                    newRow["hazard_id"] = reader["hazard_id"];
                    newRow["event_id"] = reader["event_id"];
                    newRow["agg_id"] = reader["agg_id"];
                    newRow["currency"] = reader["currency"];
                    newRow["gross"] = reader["gross"];
                    newRow["groundup"] = reader["groundup"];
                    newRow["retained"] = reader["retained"];
                    newRow["year_num"] = reader["year_num"];
                    structSchemaTbl.Rows.Add(newRow);
                    rowCount++;
                    // With 25,000 source rows, InsertExposureRows is called at rows 10,000 and
                    // 20,000 and again after the loop.
                    if (rowCount % BulkRowInsertSize == 0)
                    {
                        InsertExposureRows(structEventTableName, structSchemaTbl);
                    }
                }
                // This call after the loop passes on the rows added since the last multiple of the
                // batch size, and it runs even when the source table is empty.
                InsertExposureRows(structEventTableName, structSchemaTbl);
            }
            Progress = 95;
            // The finalise step runs after every row has been passed to InsertExposureRows.
            DbAccessor.FinaliseReinsuranceEventLossTables(structEventTableName);
            Progress = 100;

            return new ImportCompleteAggregateOutput
            {
                ImportStatus = EnumImportStatus.Success,
                ImportCompletions = new List<ImportCompleteOutput>
                {
                    new ImportCompleteOutput
                    {
                        EntityId = rslts.StructureAggregate.Id,
                        ReferenceTableName = TableNameConversions.StructureToReinsuranceTableName(structEventTableName),
                        NoRowsImported = rowCount,
                        ImportStatus = EnumImportStatus.Success,
                        ImportDuration = DateTime.Now.Subtract(startJobStamp),
                        BaseCurrency = importBaseCurrency,
                        Note = $"Imported from [{_sourceConduit.DbConnection.Database}].[dbo].[{_sourceTable}]",
                        ImportedResultsSimYears = simulationYears,
                        SerialisedSettings = serialisedSettings
                    }
                }
            };
        }

        protected override EnumImportStatus SetupForInsert(string filterColumn)
        {
            // This importer copies rows inside Import instead, so the base insert setup is never
            // supported here.
            throw new NotSupportedException();
        }
    }
}
