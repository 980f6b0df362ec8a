using System;
using System.IO;
using System.Linq;
using System.Threading;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Import
{
    /// <summary>
    /// Class inherits from base class and imports exposure data from a CSV into the 
    /// correct exposure database.
    /// </summary>
    public class ExposureImporterFile : ExposureImporterBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ExposureImporterFile(ImportJobSpec job) : base(job)
        {
        }

        /// <summary>
        /// Reads each line in file, validates it, and inserts into correct tables.
        /// </summary>
        protected override EnumImportStatus InsertDataIntoTables(CancellationToken cancelToken)
        {
            var v = (ExposureValidator)Validator;

            // FileShare.ReadWrite lets the file be read while another process still has it open
            // for writing.
            using (var sr = new StreamReader(File.Open(ImportFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                int row = 1; // start from row 2 as first row is header row
                try
                {
                    sr.ReadLine(); //read header line
                    var importedRows = 0;
                    
                    while (!sr.EndOfStream)
                    {
                        var line = sr.ReadLine();

                        if (line != null)
                        {
                            string[] raw = line.Split(FieldDelimiter);
                              string locationKey;
                            // Only rows that pass validation are added and counted in
                            // importedRows. Failing rows are skipped without stopping the import.
                            if (v.ValidateRow(row, raw, (filterLookup, resolution, countryCode) => RetrieveDataRowForFilter(filterLookup, resolution), SetResolutionColumnFromParsed, out locationKey))
                            {
                                // valid so add to tables
                                AddRow(locationKey);
                                importedRows++;
                            }
                        }

                        // Cancellation is checked once per line. Batches already written stay in
                        // the tables when it fires.
                        cancelToken.ThrowIfCancellationRequested();

                        // visual progress measure on import - if it's getting close to 100%, update the progress valriable to reacn 100% 
                        var per = (int)(((double)row / FileRowCount) * 100);

                        if (per > Progress)
                        {
                            Progress = per;
                        }

                        // The batch trigger counts all lines, including invalid ones, so a batch
                        // holds at most ImportBatchSize added rows.
                        if (row % ImportBatchSize == 0)
                        {
                            InsertAllDataTables();    // write batch cfo ImportBatchSize rows
                        }

                        row++;
                    }

                    // Flushes rows left after the last full batch, e.g. the final 500 of 2500 rows
                    // with a batch size of 1000.
                    InsertAllDataTables();  // write remainder batch

                    Progress = 100;

                    // Runs only after every row has been written.
                    int failedValidationCount = ValidateAndProcessResolutions(v, importedRows);
                    SetImportSummary(failedValidationCount);

                }
                catch (System.Data.Common.DbException e)
                {
                    Status = Status + "ERROR - " + e.Message;
                    // row + 1 converts the data row index to the file line number, counting the
                    // header.
                    Logger.Error(e, "Database error - Row " + (row + 1));
                    return EnumImportStatus.DatabaseError;
                }
                catch (Exception e)
                {
                    // ThrowIfCancellationRequested surfaces here as OperationCanceledException and
                    // is reported as a cancel, not an error.
                    if (e is OperationCanceledException)
                    {
                        Status = Status + "Import Cancel " + e.Message;
                        return EnumImportStatus.ImportCancelled;
                    }

                    Status = Status + "ERROR - Internal " + e.Message;
                    Logger.Error(e, "General error - Row " + (row + 1));
                    return EnumImportStatus.UnknownException;
                }
            }

            return EnumImportStatus.Success;
        }


        /// <summary>
        /// Parses file header and retrieves column names and checks input.
        /// </summary>
        protected override EnumImportStatus SetupForInsert(string filterColumn)
        {
            try
            {
                using (var sr = new StreamReader(File.Open(ImportFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    SetFileRowCount(sr);

                    string[] columns = ImporterBase.GetColumns(sr.ReadLine(), FieldDelimiter);

                    if (ColumnMapping != null)
                    {
                        // remap loaded columns based on defined column mapping - keep the filter column unchanged
                        columns = (from c in columns select c == filterColumn ? c : ColumnMapping[c]).ToArray();
                    }

                    if (!Validator.CheckAndSetColumns(columns, filterColumn))
                    {
                        Status = Validator.FormatErrorMessage;
                        Logger.Error("Import : File Format Error"); // already logged by Validator
                        return EnumImportStatus.HeaderInvalid;
                    }
                }
            }
            catch (DirectoryNotFoundException e)
            {
                Status = Status + "ERROR - Invalid directory! " + e.Message;
                Logger.Error(e, "Invalid Directory");
                return EnumImportStatus.DirectoryNotFound;

            }
            catch (FileNotFoundException e)
            {
                Status = Status + "ERROR - File not found! " + e.Message;
                Logger.Error(e, "File not found");
                return EnumImportStatus.FileNotFound;
            }
            catch (IOException ioe)
            {
                Status = Status + "ERROR - File could not be opened. " + ioe.Message;
                Logger.Error(ioe, "Couldn't open file");
                return EnumImportStatus.CannotOpen;
            }

            return EnumImportStatus.Success;
        }
    }
}
