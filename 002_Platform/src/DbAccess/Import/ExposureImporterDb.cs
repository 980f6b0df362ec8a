using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Import
{

    /// <summary>
    /// Imports exposure data from a DB into the correct Exposure Database
    /// Clients can define columns from the source DB to map onto our standard columns
    /// </summary>
    public class ExposureImporterDb : ExposureImporterBase
    {
        private readonly ConduitBase _sourceConduit;
        private readonly string _sourceTable;
        private List<string> _columns;

        /// <summary>
        /// Constructor takes the foreign conduit and source table from the job
        /// </summary>
        public ExposureImporterDb(ImportJobSpec job)
            : base(job)
        {
            _sourceConduit = job.ForeignConduitService.GetConduit();
            _sourceTable = job.TableName;
        }

        /// <summary>
        /// Wraps an identifier in brackets, escaping any closing bracket it contains
        /// </summary>
        private static string Bracket(string name)
        {
            // Doubling each ']' keeps a name that contains ']' inside one bracketed identifier.
            // For example, "a]b" becomes "[a]]b]". A null name becomes "[]".
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Reads the source database structure to enable
        /// Client defined mapping of source fields to our standard exposure data table
        /// </summary>
        protected override EnumImportStatus SetupForInsert(string filterColumn)
        {
            try
            {
                // The source table's column list decides the column order. Every row read later is
                // built in this same order.
                _columns = Importers.DbTableColumns(_sourceConduit, _sourceTable);

                if (ColumnMapping != null)
                {
                    // Replaces each source column name with its mapped standard name. The filter
                    // column is the exception and keeps its source name, because the row builder
                    // looks it up by key.
                    _columns = _columns.Select(c => c == filterColumn ? c : ColumnMapping[c]).ToList();
                }

                // Passing the NoFilter header tells the validator there is no filter column, so it
                // receives null.
                if (!Validator.CheckAndSetColumns(_columns.ToArray(), filterColumn.Equals(NoFilter.Header) == true ? null : filterColumn))
                {
                    Status = Validator.FormatErrorMessage;
                    Logger.Error("Import : Required columns missing in DB import"); // already logged by Validator
                    return EnumImportStatus.HeaderInvalid;
                }

                // The count is only used to scale progress. It runs inside the try, so a failing
                // query is reported as DatabaseError.
                var sqlForCounting = "select count(*) from " + Bracket(_sourceTable);

                FileRowCount = 0;

                using (var countingCommand = _sourceConduit.GetCommand(sqlForCounting))
                {
                    // ADO.NET command timeouts are in seconds, so a count over a large table may
                    // run for up to 1000 seconds.
                    countingCommand.CommandTimeout = 1000;

                    FileRowCount = Convert.ToInt32(countingCommand.ExecuteScalar());
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorException("Error reading from foreign DB", ex);
                Status = "Error reading from foreign DB";
                return EnumImportStatus.DatabaseError;
            }

            return EnumImportStatus.Success;
        }

        /// <summary>
        /// Takes contents of our source DB and inserts to our destination DB
        /// </summary>
        protected override EnumImportStatus InsertDataIntoTables(CancellationToken cancelToken)
        {
            Progress = 0;

            var v = (ExposureValidator)Validator;
            // Qualifies the table with the source connection's database and the dbo schema. Both
            // names are bracketed the same way as the table.
            var sql = "select * from " + Bracket(_sourceConduit.DbConnection.Database) + ".[dbo]." + Bracket(_sourceTable);

            var row = 1;
            var importedRows = 0;

            try
            {
                using (var readCommand = _sourceConduit.GetCommand(sql))
                using (var reader = readCommand.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Builds one value per validator column, in _columns order. DoNotImport
                        // columns give null. A mapped column is read from the source key whose
                        // value is that standard name. The filter column is read from the key
                        // equal to it whose value is the FilterColumn header.
                        var raw = _columns.Select(column => column.Equals(DoNotImport.Header)
                                    ? null
                                    : Convert.ToString(reader[ColumnMapping == null ? column : ColumnMapping.FirstOrDefault(x => x.Value == column || (x.Key == column && x.Value.Equals(FilterColumn.Header))).Key]))
                                   .ToList();

                        string locationKey;
                        if (v.ValidateRow(row, raw.ToArray(), (filterLookup, resolution, countryCode) => RetrieveDataRowForFilter(filterLookup, resolution), SetResolutionColumnFromParsed, out locationKey))
                        {
              
                            AddRow(locationKey);
                            importedRows++;
                        }

                        // Cancellation is checked after the row is added. The
                        // OperationCanceledException is caught below and returns ImportCancelled,
                        // and rows not yet written are not flushed.
                        cancelToken.ThrowIfCancellationRequested();

                        // visual progress measure on import - if it's getting close to 100%, update the progress valriable to reacn 100% 
                        var per = (int)(((double)row / FileRowCount) * 100);

                        // Progress only moves forward. For example, row 250 of FileRowCount 1000
                        // gives 25.
                        if (per > Progress)
                        {
                            Progress = per;
                        }

                        // With ImportBatchSize 500, the rows are written after rows 500, 1000 and
                        // so on. The rest is written after the loop.
                        if (row % ImportBatchSize == 0)
                        {
                            InsertAllDataTables();    // write batch cfo ImportBatchSize rows
                        }

                        row++;
                    }

                    InsertAllDataTables();  // write remainder batch

                    // Set to 100 even when rounding left it lower, before resolutions are
                    // processed.
                    Progress = 100;

                    int failedValidationCount = ValidateAndProcessResolutions(v, importedRows);
                    SetImportSummary(failedValidationCount);
                }
            }
            catch (System.Data.Common.DbException e)
            {
                // A DbException is an Exception too, so this handler must come before the general
                // one.
                Status = Status + "ERROR - " + e.Message;
                Logger.ErrorException("Database error - Row " + (row + 1), e);
                return EnumImportStatus.DatabaseError;
            }
            catch (Exception e)
            {
                if (e is OperationCanceledException)
                {
                    Status = Status + "Import Cancel " + e.Message;
                    return EnumImportStatus.ImportCancelled;
                }

                Status = Status + "ERROR - Internal " + e.Message;
                Logger.ErrorException("General error - Row " + (row + 1), e);
                return EnumImportStatus.UnknownException;
            }

            return EnumImportStatus.Success;
        }

    }
}
