/*
 * Imports a structure from a table in a foreign database. It creates a new structure entity and
 * its reference table, then reads every source row and validates it into an in-memory DataTable
 * shaped like that table. The rows are flushed in batches, and cycle detection then runs on the
 * link graph that validation built up. SetupForInsert must run before the read loop, since it
 * fills _columns and _columnMapping, which each row lookup uses. Failures are reported through the
 * returned output object rather than thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.DbAccess.Schema;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Import
{
    public class StructureImporterDb : ImporterBase
    {
        /// <summary>
        /// Handles to the databases we're dealing with
        /// </summary>
        private readonly ConduitBase _sourceConduit;
        private readonly string _sourceTable;
        /// <summary>
        /// Target column names in source-table order, after each source name has been replaced by
        /// its mapped name.
        /// </summary>
        private List<string> _columns;
        private DateTime _startTime;
        /// <summary>
        /// Source column name to target column name, restricted to the columns the source table
        /// actually has.
        /// </summary>
        private Dictionary<string, string> _columnMapping;

        public StructureImporterDb(ImportJobSpec job) : base(job)
        {
            _sourceConduit = job.ForeignConduitService.GetConduit();
            _sourceTable = job.TableName;
        }

        public override ImportCompleteAggregateOutput Import()
        {
            _startTime = DateTime.Now;
            var ct = CancelTokenSrc.Token;
            // The result starts as FileStateInvalid and is overwritten only on full success or by
            // the error handlers.
            var res = new ImportCompleteAggregateOutput {ImportStatus = EnumImportStatus.FileStateInvalid};

            try
            {
                var creationRes = TreeViewItemCreator.CreateNewStructure(new EntityCreationParams {Name = ImportBaseName}, CancelTokenSrc);
                AddProgressReporter(creationRes.ProgressReporter);
                Progress = 0;

                var refOutTableName = DbAccessor.CreateStructureTable(creationRes.Structure.Id);
                // The completion keeps UnknownException unless the loop and the cycle check both
                // finish.
                var compl = new ImportCompleteOutput { EntityId = creationRes.Structure.Id, ReferenceTableName = refOutTableName, ImportStatus = EnumImportStatus.UnknownException};
                res.ImportCompletions = new List<ImportCompleteOutput> {compl};
                var dataAdapter = DbConn.GetSelectAdapter("SELECT * FROM " + refOutTableName);
                var dt = new DataTable();
                // Loads only the reference table's schema, so dt.NewRow yields rows whose columns
                // match the insert target.
                dataAdapter.FillSchema(dt, SchemaType.Mapped);
                ImportErrors = new ImporterErrors();
                Validator = new StructureValidator(ImportErrors);

                if (SetupForInsert(null) != EnumImportStatus.Success) {
                    res.ErrorInfo = Status;
                    return res;
                }

                Status = "Inserting Data into Table...";
                var structureValidator = (StructureValidator) Validator;
                // Doubling any closing bracket keeps the database and table names inside their
                // bracketed identifiers.
                var selectStatement = "select * from [" + _sourceConduit.DbConnection.Database.Replace("]", "]]") + "].[dbo].[" + _sourceTable.Replace("]", "]]") + "]";
                var currRow = 1;
                var totalInserted = 0;
                var graph = new DepGraph();

                using (var cmd = _sourceConduit.GetCommand(selectStatement))
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ct.ThrowIfCancellationRequested();

                            // For each target column, this finds the source key that maps to it
                            // and reads that source column; DoNotImport columns become null. For
                            // example, a mapping {"SrcShare":"share"} reads reader["SrcShare"] for
                            // the "share" position.
                            var row = _columns.Select(column => column == DoNotImport.Header ? null : Convert.ToString(reader[_columnMapping.FirstOrDefault(x => x.Value == column).Key])).ToList();

                            var newRow = new StructureRow { Row = dt.NewRow() };
                            // The validator fills newRow.Row and records the row's link in graph.
                            // A rejected row is skipped, but currRow still advances, so error row
                            // numbers match source positions.
                            if (structureValidator.ValidateRow(currRow, row.ToArray(), graph, newRow))
                            {
                                dt.Rows.Add(newRow.Row);
                                totalInserted++;
                            }
                            // Batches count source rows read, not rows accepted: with a batch size
                            // of 1000, flushes happen after source rows 1000, 2000 and so on.
                            if (currRow % ImportBatchSize == 0)
                            {
                                Status = "Flushing Rows to Database...";
                                InsertExposureRows(refOutTableName, dt);
                                // Clearing keeps the schema but drops the flushed rows, so they
                                // are not inserted again.
                                dt.Clear();
                                Status = "Inserting Data into Table...";
                            }

                            // Gives the percentage of FileRowCount read so far; Progress is only
                            // raised, never lowered.
                            var p = (int)(((double)currRow / FileRowCount) * 100D);
                            if (p > Progress)
                            {
                                Progress = p;
                            }
                            currRow++;
                        }
                        Status = "Flushing Rows to Database...";
                        // Flushes the rows left over after the last full batch.
                        InsertExposureRows(refOutTableName, dt);

                        Status = "Looking for cycles...";
                        var tj = new TarjanCycleDetect();
                        var cycleErrors = tj.DetectCycle(graph);
                        // Tarjan yields strongly connected components, and only a component with
                        // more than one vertex counts as a cycle. By this point the rows are
                        // already in the reference table.
                        if (cycleErrors.Any(st => st.Count > 1))
                        {
                            res.ImportStatus = EnumImportStatus.FileFormatInvalid;
                            res.ErrorInfo = "The structure contains cycles and cannot be imported.";
                            return res;
                        }

                        Status = "Import complete";
                        SetImportSummary(totalInserted);
                        compl.ImportStatus = EnumImportStatus.Success;
                        compl.ImportDuration = DateTime.Now.Subtract(_startTime);
                        res.ImportStatus = EnumImportStatus.Success;
                        res.ImportSummary = ImportSummary;
                        res.ErrorRows = ImportErrors;
                        res.ImportFilePath = ImportFilePath;
                        res.ImportBaseName = ImportBaseName;
                        res.ImportDuration = DateTime.Now.Subtract(_startTime);
                    }
                }

            }
            catch (DbException ex)
            {
                HandleImportDbError(res, ex);
            }
            catch (Exception ex)
            {
                HandleImportGeneralError(res, ex);
            }
            return res;
        }

        /// <summary>
        /// Every source column must have an entry in ColumnMapping, or the indexer throws and the
        /// catch below returns DatabaseError.
        /// </summary>
        protected override EnumImportStatus SetupForInsert(string filterColumn)
        {
            try
            {
                _columns = Importers.DbTableColumns(_sourceConduit, _sourceTable);
                _columnMapping = ColumnMapping.Where(x => _columns.Contains(x.Key)).ToDictionary(x => x.Key, x => x.Value);
                if (ColumnMapping != null)
                {
                    _columns = _columns.Select(c => ColumnMapping[c]).ToList();
                }
                // A null filter, or the NoFilter header, passes null to the validator.
                if (!Validator.CheckAndSetColumns(_columns.ToArray(), filterColumn == null || filterColumn.Equals(NoFilter.Header) ? null : filterColumn))
                {
                    Status = Validator.FormatErrorMessage;
                    Logger.Error("Import : File Format Error");
                    return EnumImportStatus.HeaderInvalid;
                }
            }
            catch (Exception e)
            {
                Logger.ErrorException("Error reading from foreign DB", e);
                Status = "Error reading from foreign DB";
                return EnumImportStatus.DatabaseError;

            }
            return EnumImportStatus.Success;
        }
    }
}
