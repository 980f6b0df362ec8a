/*
 * Imports a delimited structure file into a new per-structure table. Import creates the structure
 * entity through TreeViewItemCreator, creates its table and builds a DataTable from that table's
 * schema. It then calls SetupForInsert to check the header before any data row is read. Rows are
 * validated one at a time into the DataTable and bulk-copied in batches. Their dependencies are
 * collected into a graph that is checked for cycles at the end. SetConduitService and
 * TreeViewItemCreator must be set before Import, and exceptions are caught and turned into a
 * status on the result.
 */
using Risk.Platform.Logic;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using Risk.Platform.Model;

namespace Risk.Platform.DbAccess.Import
{
    public class StructureImporter : ImporterBase
    {
        private DateTime _startTime;

        public StructureImporter(ImportJobSpec job) : base(job)
        {

        }

        public override ImportCompleteAggregateOutput Import()
        {
            _startTime = DateTime.Now;
            var cancelToken = CancelTokenSrc.Token;
            // FileStateInvalid is only the starting value, and every return path below overwrites
            // it.
            var ret = new ImportCompleteAggregateOutput { ImportStatus = EnumImportStatus.FileStateInvalid };
            try
            {
                var createResults = TreeViewItemCreator.CreateNewStructure(new EntityCreationParams { Name = ImportBaseName }, CancelTokenSrc);
                // The reporter is registered before Progress is reset, so it sees the 0 and every
                // later update.
                AddProgressReporter(createResults.ProgressReporter);

                Progress = 0;


                var structureTableName = DbAccessor.CreateStructureTable(createResults.Structure.Id);

                // This per-entity status stays UnknownException unless the import reaches the
                // success path.
                var importOut = new ImportCompleteOutput
                {
                    EntityId = createResults.Structure.Id,
                    ReferenceTableName = structureTableName,
                    ImportStatus = EnumImportStatus.UnknownException
                };

                ret.ImportCompletions = new List<ImportCompleteOutput> { importOut };

                var dtAdapter = DbConn.GetSelectAdapter("SELECT * FROM " + structureTableName);
                var dtbStructure = new DataTable();
                // FillSchema gives the DataTable the target table's columns and types without
                // loading rows, so NewRow produces rows that match the bulk-copy destination.
                dtAdapter.FillSchema(dtbStructure, SchemaType.Mapped);

                // The validator writes into this error collector, so its row messages feed the
                // summary. SetupForInsert below needs both objects.
                ImportErrors = new ImporterErrors();
                Validator = new StructureValidator(ImportErrors);

                var initStatus = SetupForInsert(null);
                if (initStatus != EnumImportStatus.Success)
                {
                    ret.ImportStatus = initStatus;
                    ret.ErrorInfo = Status;
                    return ret;
                }

                Status = "Inserting Data into Table...";

                using (StreamReader fs = new StreamReader(File.Open(ImportFilePath,
                    System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite)))
                {
                    // The file is opened again for the data pass, so the rows are recounted and
                    // the header line is skipped before the loop.
                    SetFileRowCount(fs);

                    fs.ReadLine();

                    var locValidator = (StructureValidator)Validator;

                    // rowIndex is the 1-based data line number and is used for error line numbers,
                    // batching and progress.
                    var rowIndex = 1;
                    var rowsImported = 0;
                    var dependencyGraph = new DepGraph();
                    while (!fs.EndOfStream)
                    {
                        cancelToken.ThrowIfCancellationRequested();
                        string line = fs.ReadLine();
                        if (line != null)
                        {
                            // Values are split on the delimiter alone, so a quoted field
                            // containing the delimiter becomes several values.
                            string[] values = line.Split(FieldDelimiter);
                            var newRow = new StructureRow() { Row = dtbStructure.NewRow() };
                            if (locValidator.ValidateRow(rowIndex, values, dependencyGraph, newRow))
                            {
                                dtbStructure.Rows.Add(newRow.Row);
                                rowsImported++;
                            }
                        }

                        if (rowIndex % ImportBatchSize == 0)
                        {

                            Status = "Flushing Rows to Database...";
                            InsertExposureRows(structureTableName, dtbStructure);
                            dtbStructure.Clear();
                            Status = "Inserting Data into Table...";
                        }
                        // FileRowCount includes the header. With 200 data lines it is 201, so the
                        // last line gives 200 / 201 * 100 = 99.5, truncated to 99. Progress is
                        // assigned only when it rises, so reporters get at most one update per
                        // whole-percent increase.
                        var newProg = (int)(((double)rowIndex / FileRowCount) * 100);
                        if (newProg > Progress)
                        {
                            Progress = newProg;
                        }

                        rowIndex++;
                    }
                    Status = "Flushing Rows to Database...";
                    // Flushes the final partial batch, which may be empty.
                    InsertExposureRows(structureTableName, dtbStructure);

                    Status = "Looking for cycles...";
                    

                    TarjanCycleDetect cycDet = new TarjanCycleDetect();
                    // The detector returns strongly connected components, and any component with
                    // more than one node means rows depend on each other in a loop. The structure
                    // is then reported as FileFormatInvalid.
                    if (cycDet.DetectCycle(dependencyGraph).Any(st => st.Count > 1))
                    {
                        ret.ImportStatus = EnumImportStatus.FileFormatInvalid;
                        ret.ErrorInfo = "The structure contains cycles and cannot be imported.";
                        return ret;
                    }





                    Status = "Import complete";
                    SetImportSummary(rowsImported);
                    importOut.ImportStatus = EnumImportStatus.Success;
                    importOut.ImportDuration = DateTime.Now.Subtract(_startTime);
                    ret.ImportStatus = EnumImportStatus.Success;
                    ret.ImportSummary = ImportSummary;
                    ret.ErrorRows = ImportErrors;
                    ret.ImportFilePath = ImportFilePath;
                    ret.ImportBaseName = ImportBaseName;
                    ret.ImportDuration = DateTime.Now.Subtract(_startTime);
                }
            }
            catch (DbException e)
            {
                HandleImportDbError(ret, e);
            }
            catch (Exception e)
            {
                HandleImportGeneralError(ret, e);
            }
            return ret;
        }

        /// <summary>
        /// Reads only the header. It normalises the header with GetColumns, maps each name through
        /// ColumnMapping when one is given, and lets the validator check and record the columns. A
        /// normalised name missing from ColumnMapping throws KeyNotFoundException, which is not
        /// caught here and reaches Import's general handler.
        /// </summary>
        protected override EnumImportStatus SetupForInsert(string filterColumn)
        {
            try
            {
                using (StreamReader fs = new StreamReader(File.Open(ImportFilePath,
                    System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite)))
                {
                    SetFileRowCount(fs);

                    string header = fs.ReadLine();

                    var columns = GetColumns(header, FieldDelimiter);
                    if (ColumnMapping != null)
                    {
                        columns = columns.Select(c => ColumnMapping[c]).ToArray();
                    }
                    if (!Validator.CheckAndSetColumns(columns, filterColumn))
                    {
                        Status = Validator.FormatErrorMessage;
                        Logger.Error("Import : File Format Error");
                        return EnumImportStatus.HeaderInvalid;
                    }
                }
            }
            catch (DirectoryNotFoundException e)
            {
                Status += "ERROR - Invalid directory! " + e.Message;
                Logger.ErrorException("Invalid Directory", e);
                return EnumImportStatus.DirectoryNotFound;
            }
            catch (FileNotFoundException e)
            {
                Status += "ERROR - File not found! " + e.Message;
                Logger.ErrorException("File not found", e);
                return EnumImportStatus.FileNotFound;
            }
            catch (IOException e)
            {
                Status += "ERROR - File could not be opened. " + e.Message;
                Logger.ErrorException("Couldn't open file", e);
                return EnumImportStatus.CannotOpen;
            }
            return EnumImportStatus.Success;
        }

        /// <summary>
        /// Static so that Importers can classify a header before any importer instance exists.
        /// </summary>
        public static EnumInputFormatErrors CheckHeaderFormat(string header, char delimiter)
        {
            return CheckColumns(GetColumns(header, delimiter));
        }

        public static EnumInputFormatErrors CheckColumns(string[] columns)
        {
            return ImporterBase.TestInputFormatErrors(columns, ColumnStore.StructureColumns);
        }
    }
}
