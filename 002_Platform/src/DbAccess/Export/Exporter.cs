/*
 * Writes portfolio exposure, loss results, AAL breakdowns, regional results and annual EP curves
 * from the database to CSV files, and for results can instead return SQL query text. Each public
 * method creates one ExportCompleteOutput, fills it in, and sends a DbException or any other
 * exception to one of two shared handlers; these set a failure status, record error text and
 * delete the partial file. Large tables are read in fixed-size pages, either through a delegate or
 * through ExportAccessor. WriteTableRows turns each page into CSV text, and the loop stops when a
 * page comes back as an empty string. The Status and Progress setters pass every change to the
 * optional ProgressReporter, and _curProgress carries the percentage from one result export to the
 * next on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using NLog;
using Risk.Platform.DbAccess.Accessors;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.EFModel;
using Risk.Platform.Logic;


namespace Risk.Platform.DbAccess.Export
{
   /// <summary>
   /// Uses one Accessor for result, AAL and regional queries. For each portfolio export it also
   /// creates an ExportAccessor bound to that portfolio's table and filter. Progress state stays on
   /// the instance between calls.
   /// </summary>
   public class Exporter
    {
        private string _status;
        /// <summary>
        /// Setting Status also sends the text to ProgressReporter when one is attached; with none
        /// attached the text is only stored.
        /// </summary>
        public string Status
        {
            get { return _status; }
            private set
            {
                _status = value;
                ProgressReporter?.ReportStatus(_status);
            }
        }

        private readonly Accessor _dbAccessor;
        /// <summary>
        /// Not readonly because Export(Portfolio) replaces it on every call. ExportPortfolioRows
        /// and Export2CsvString read it, so they only work after that assignment has run.
        /// </summary>
        private ExportAccessor _dbExportAccessor;

        public IProgressReporter ProgressReporter { get; set; }

        private int _progress;
        /// <summary>
        /// Every assignment is sent to ProgressReporter, so the paging loops report once for each
        /// page they write.
        /// </summary>
        public int Progress
        {
            get { return _progress; }
            private set
            {
                _progress = value;
                ProgressReporter?.ReportProgress(_progress);
            }
        }

        /// <summary>
        /// Holds the Progress value reached at the end of the last ExportTableToFile call. The next
        /// result export adds its own percentage on top of it, capped at 100. Portfolio exports
        /// neither read it nor update it.
        /// </summary>
        private int _curProgress;

        private readonly ConduitService _dbConn;
        /// <summary>
        /// Copied into IsSingletonBundle of every output this instance creates.
        /// </summary>
        private readonly bool _isSingletonJob;
         private static readonly Logger Logger = LogManager.GetLogger("Exporter");

        public Exporter(ConduitService conduitService, bool isSingleTonJob)
        {
            _dbAccessor = new Accessor(conduitService);
            _dbConn = conduitService;
            _isSingletonJob = isSingleTonJob;
        }

        #region "Portfolio Export"
        /// <summary>
        /// A null NoRows is treated as a corrupt table and no file is written. Otherwise the rows
        /// are paged out by ExportPortfolioRows. The reported row count is the portfolio's stored
        /// NoRows, not a count of the lines actually written.
        /// </summary>
        public ExportCompleteOutput Export(Portfolio portfolio, string destfilePath, ExposureFilterParams filter, CancellationToken cancelToken)
        {
            ExportCompleteOutput ret = new ExportCompleteOutput();
             ret.IsSingletonBundle = _isSingletonJob;
            try
            {
                if (portfolio.NoRows == null)
                {
                    ret.Status = EnumExportStatus.PortfolioTableCorrupt;
                }
                else
                {
                    Status = "Exporting Rows to File...";
                    // A new ExportAccessor is created on each call so the paging helpers query
                    // this portfolio's table with this call's filter.
                    _dbExportAccessor = new ExportAccessor(_dbConn, portfolio.ExposureTableName, filter);
                    ret.Status = ExportPortfolioRows(filter, destfilePath, portfolio.ExposureTableName, true,
                        (int)portfolio.NoRows.Value, cancelToken);

                    ret.NumRowsExported = (int)portfolio.NoRows;
                    ret.ExportFilePath = destfilePath;
                }
                // Negative enum values are the failure codes, so any failing status removes the
                // destination file; Success (1) keeps it.
                if (ret.Status < 0)
                    File.Delete(destfilePath);
            }

            catch (DbException e) { HandleDatabaseException(ret, e, destfilePath); }
            catch (Exception e) { HandleOtherException(ret, e, destfilePath); }
            return ret;
        }

         /// <summary>
         /// Every database error is reported as PortfolioTableCorrupt, including errors from the
         /// result, AAL and annuals exports. A null destfile, as passed by the SQL query exports,
         /// skips the file deletion.
         /// </summary>
         private static void HandleDatabaseException(ExportCompleteOutput ret, DbException e, string destfile)
         {
             Logger.Error(e, "Export Database Error");
             ret.ErrorInfo = "Export Database Error : " + e.Message;
             if (destfile != null)
                File.Delete(destfile);
             ret.Status = EnumExportStatus.PortfolioTableCorrupt;
         }

         private void HandleOtherException(ExportCompleteOutput ret, Exception e, string destfile)
         {
             // OperationCanceledException comes from ThrowIfCancellationRequested in the paging
             // loops. It is not logged as an error, and its message is appended to Status so the
             // reporter shows it.
             if (e is OperationCanceledException)
             {
                 Status += "Cancel " + e.Message;
                 ret.ErrorInfo = "Export Cancelled.";
                 ret.Status = EnumExportStatus.ExportCancelled;
             }
             else
             {
                 Logger.Error(e, "Export General Error");
                 ret.ErrorInfo = "Export General Error : " + e.Message;
                 ret.Status = EnumExportStatus.UnknownException;
             }
             // The SQL query exports pass null here because they never open a file.
             if (destfile == null)
                 return;
             // A failed deletion is logged and swallowed, so the handler itself does not throw and
             // the caller still gets ret back.
             try
             {
                 File.Delete(destfile);
             }
             catch (Exception ex)
             {
                 Logger.Error(ex, "Could not delete the incomplete file or file that gave an error: " + destfile);
             }
         }
        #endregion

        #region Result Exports



        /// <summary>
        /// Gets an export of the mco fit file as select statements
        /// </summary>
        /// <param name="res">The result table (single or aggregate, it will work either way)</param>
        /// <param name="exportParams">Export parameters (contain no loss cutoff and whether to return event info)</param>
        /// <param name="cancelToken"></param>
        /// <returns>the export output, with the sql query as a string in the "Extra Info" field</returns>
        public ExportCompleteOutput ExportSqlQuery(EFModel.Result res, LossFilterParams exportParams, CancellationToken cancelToken)
        {
            var ret = new ExportCompleteOutput();
            ret.IsSingletonBundle = _isSingletonJob;
            try
            {
                Status = "Exporting Rows access to SQL Query...";
                // The query targets the summary table built from the loss table name at
                // EnumResolution.All. The file export of a Result pages through this same table.
                var dbTableName = TableNameConversions.LossToSummaryTableName(res.LossTableName, EnumResolution.All);
                // The info table of the result's specific event set is handed to the accessor
                // together with the IncludeEventInfo flag.
                var infoTable = EventSets.GetSpecific((EnumPeril)res.HazardId, res.CountryCode, res.EventSetId).InfoTable;
                ret.Description = "SQL Query export for loss table " + res.LossTableName;
                // A Result takes one descriptor built from its own event set; the ResultPack and
                // StructureAggregate versions build one descriptor per part.
                var esis = new List<EventSetDescriptor>() { new EventSetDescriptor((EnumPeril)res.HazardId, res.CountryCode, res.EventSetId, res.SimulationYears) };
                // The values 0 and -1 sit in the same start and max positions that the file
                // exports fill with paging values. The query text is returned in ExtraInfo and
                // nothing is written to disk.
                ret.ExtraInfo = _dbAccessor.GetLossEventSqlQuery(dbTableName, 0, -1, esis,
                    exportParams.IncludeEventInfo, res, infoTable, exportParams.MinGross);
                ret.ExportType = EnumExportType.ResultSqlQuery;
                ret.Status = EnumExportStatus.Success;
            }
            catch (DbException e) { HandleDatabaseException(ret, e, null); }
            catch (Exception e) { HandleOtherException(ret, e, null); }
            return ret;
        }

        /// <summary>
        /// Gets an export of the result pack as select statements
        /// </summary>
        /// <param name="res">The result pack table (single or aggregate, it will work either way)</param>
        /// <param name="exportParams">Export parameters (contain no loss cutoff and whether to return event info)</param>
        /// <param name="cancelToken">I/O cancel token</param>
        /// <returns>the export output, with the sql query as a string in the "Extra Info" field</returns>
        public ExportCompleteOutput ExportSqlQuery(EFModel.ResultPack res, LossFilterParams exportParams, CancellationToken cancelToken)
        {
            var ret = new ExportCompleteOutput();
            ret.IsSingletonBundle = _isSingletonJob;
            try
            {
                Status = "Exporting Rows access to SQL Query...";
                var dbTableName = res.TableName;
                ret.Description = "SQL Query export for aggregate loss table " + res.TableName;
                // For a pack, only the table name, the MinGross cutoff and the pack id reach the
                // accessor; no event sets or info table are passed.
                ret.ExtraInfo = _dbAccessor.GetAggregateLossEventSqlQuery(dbTableName, 0, -1,
                    exportParams.MinGross, res.Id);
                ret.ExportType = EnumExportType.ResultSqlQuery;
                ret.Status = EnumExportStatus.Success;
            }
            catch (DbException e) { HandleDatabaseException(ret, e, null); }
            catch (Exception e) { HandleOtherException(ret, e, null); }
            return ret;
        }

        /// <summary>
        /// Gets an export of a FIT contract result as select statements.
        /// </summary>
        /// <param name="res">The structure result set</param>
        /// <param name="exportParams">loss cutoff export parameters</param>
        /// <param name="cancelToken">I/O cancel token</param>
        /// <returns>the export output, with the sql query as a string in the "Extra Info" field</returns>
        public ExportCompleteOutput ExportSqlQuery(EFModel.StructureAggregate res, LossFilterParams exportParams, CancellationToken cancelToken)
        {
            var ret = new ExportCompleteOutput();
            ret.IsSingletonBundle = _isSingletonJob;
            try
            {
                Status = "Exporting Rows access to SQL Query...";
                var dbTableName = res.TableName;
                ret.Description = "SQL Query export for structure result table " + res.TableName;
                //cascade through to the Settings table (aggregates to plot) then back to the initial aggregate list
                var idList = (res.Settings == null ? null : TreeCommon.JsonToSettings<StructureAggregateSettings>(res.Settings).AggregatesToPlot.Select(ap => ap.AggregateId)) ?? _dbAccessor.GetInitialAggregateIdList(res.Structure.LayerTable);
                // This sequence is deferred: one descriptor per structure result is built when the
                // accessor enumerates it.
                var esis =
                    res.StructureResults.Select(
                        rp => new EventSetDescriptor((EnumPeril)rp.Result.HazardId, rp.Result.CountryCode, rp.Result.EventSetId, rp.Result.SimulationYears));
                ret.ExtraInfo =
                    _dbAccessor.GetStructureLossEventSqlQuery(dbTableName, 0, -1,
                        esis, idList, exportParams.IncludeStructureGrossGroundUp);
                ret.ExportType = EnumExportType.ResultSqlQuery;
                ret.Status = EnumExportStatus.Success;
            }
            catch (DbException e) { HandleDatabaseException(ret, e, null); }
            catch (Exception e) { HandleOtherException(ret, e, null); }
            return ret;
        }

        public ExportCompleteOutput Export(EFModel.Result res, string destFilePath, LossFilterParams lossFilter, CancellationToken cancelToken)
         {
           var ret = new ExportCompleteOutput();
            ret.IsSingletonBundle = _isSingletonJob;
             try
             {
                 // The out value is required by GetLossEventDataTable but is not used.
                 int dummy;
                 Status = "Exporting Rows to File...";
                var expTableName = TableNameConversions.LossToSummaryTableName(res.LossTableName, EnumResolution.All);
                 var infotable = EventSets.GetSpecific((EnumPeril) res.HazardId, res.CountryCode, res.EventSetId).InfoTable;
                 // The lambda captures res, lossFilter and infotable. ExportTableToFile calls it
                 // once per page with that page's start and size, and each call builds a new
                 // one-element descriptor list.
                 ExportTableToFile(( tablename, start, max )  =>
                     _dbAccessor.GetLossEventDataTable(tablename, start, max,
                         new List<EventSetDescriptor>() { new EventSetDescriptor((EnumPeril)res.HazardId, res.CountryCode, res.EventSetId, res.SimulationYears) },
                         lossFilter, res,  infotable, out dummy)
                         , ret, destFilePath, expTableName, cancelToken);
             }

             catch (DbException e) { HandleDatabaseException(ret, e, destFilePath); }
             catch (Exception e) { HandleOtherException(ret, e, destFilePath); }
             return ret;
        }
        public ExportCompleteOutput Export(EFModel.ResultPack resPack, string destFilePath, LossFilterParams lossFilter, CancellationToken cancelToken)
        {
            var ret = new ExportCompleteOutput();
            ret.IsSingletonBundle = _isSingletonJob;
            try
            {
                int dummy;
                Status = "Exporting Rows to File...";
                // This Select is deferred and runs again each time the accessor enumerates it,
                // giving one descriptor per result part on every page call.
                var esList = resPack.ResultParts.Select(rp =>
                    new EventSetDescriptor((EnumPeril) rp.Result.HazardId, rp.Result.CountryCode, rp.Result.EventSetId,
                        rp.Result.SimulationYears));
                // Where the single Result passes its event set's info table, the pack passes null.
                ExportTableToFile(( tablename, start, max ) =>
                   _dbAccessor.GetLossEventDataTable(tablename, start, max, esList ,
                        lossFilter, resPack, null, out dummy)
                        , ret, destFilePath, resPack.TableName, cancelToken);
            }

            catch (DbException e) { HandleDatabaseException(ret, e, destFilePath); }
            catch (Exception e) { HandleOtherException(ret, e, destFilePath); }
            return ret;
        }

        /// <summary>
        /// Exports the FIT structure results, which includes FIT gross and net
        /// </summary>
        /// <param name="res"></param>
        /// <param name="destFilePath"></param>
        /// <param name="exportParams">Additionally contains the boolean flag whether to include ground up net and gross before the structure stage, and whether to include the layer column</param>
        /// <param name="cancelToken">I/O cancel token</param>
        /// <returns></returns>
        public ExportCompleteOutput Export(EFModel.StructureAggregate res, string destFilePath,
            LossFilterParams exportParams, CancellationToken cancelToken)
        {
            var ret = new ExportCompleteOutput();
             ret.IsSingletonBundle = _isSingletonJob;
         
            try
            {
                Status = "Exporting Rows to File...";
                // the aggregate IDs of the plot results (key fields, equivalent to layers but not to be confused with them)
                var idList = (res.Settings == null ? null : TreeCommon.JsonToSettings<StructureAggregateSettings>(res.Settings).AggregatesToPlot.Select(ap => ap.AggregateId)) ?? _dbAccessor.GetInitialAggregateIdList(res.Structure.LayerTable);
               
                var esis =
                    res.StructureResults.Select(
                        rp => new EventSetDescriptor((EnumPeril)rp.Result.HazardId, rp.Result.CountryCode, rp.Result.EventSetId, rp.Result.SimulationYears));
                
                // The same aggregate id list, descriptors and IncludeStructureGrossGroundUp flag
                // are passed unchanged on every page call.
                ExportTableToFile( ( tablename, start, max) => _dbAccessor.GetStructureLossEventDataTable(tablename, start, max, esis, idList, exportParams.IncludeStructureGrossGroundUp)
                      , ret, destFilePath, res.TableName, cancelToken);
              
            }
            catch (DbException e) { HandleDatabaseException(ret, e, destFilePath); }
            catch (Exception e) { HandleOtherException(ret, e, destFilePath); }
            return ret;
        }

        /// <summary>
        /// Pages through eventTableName 100,000 rows at a time through the supplied delegate,
        /// writing a header only on the first page. The loop ends when a page converts to an empty
        /// string. Only a page with no rows and no header can do that, so an empty table still
        /// produces a header-only file. The caller's try block handles any exception thrown here.
        /// </summary>
        private void ExportTableToFile(Func<string, int, int, DataTable> getDataTableRows,
            ExportCompleteOutput ret, string destFilePath, string eventTableName,
            CancellationToken cancelToken)
        {
            ret.Description = "Results exported to ";
            int numEvents;
            using (var outfile = new StreamWriter(destFilePath))
            {
                // The count is taken from the table by name, not from the pages written. It drives
                // the progress bar and becomes NumRowsExported.
                numEvents = _dbAccessor.GetRowCount(eventTableName);
                var maxRecords = 100000;
                var startRecord = 0;
                var lines = ExportEventsToCsvString(getDataTableRows, eventTableName, true, startRecord, maxRecords);
                while (lines != "")
                {
                    // Checked before each write, so a cancellation between pages leaves a partial
                    // file, which HandleOtherException then deletes.
                    cancelToken.ThrowIfCancellationRequested();
                    outfile.Write(lines);
                    startRecord += maxRecords;
                    lines = ExportEventsToCsvString(getDataTableRows, eventTableName, false, startRecord, maxRecords);
                    // Example with _curProgress 0 and 250,000 rows: after the first page
                    // startRecord is 100,000, giving 100*100,000/250,000 = 40. After the third
                    // page startRecord is 300,000, which is clamped to 250,000, giving 100.
                    // Math.Max(1, …) prevents division by zero for an empty table. If an earlier
                    // export left _curProgress at 60, the first page would give 60+40, which is
                    // capped at 100.
                    Progress = Math.Min(100,  _curProgress + 100 * Math.Min(startRecord, numEvents) / Math.Max(1, numEvents));
                }

            }
            // Stored so the next ExportTableToFile call on this instance starts from here.
            _curProgress = Progress;
            Status = "Result set export complete";
            ret.Status = EnumExportStatus.Success;
            ret.NumRowsExported = numEvents;
            ret.ExportFilePath = destFilePath;
        }

        /// <summary>
        /// Exports a portfolio layer, applying the mitigation and part-build filters defined in the filter
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="destfilePath"></param>
        /// <param name="expTableName"></param>
        /// <param name="printHeader"></param>
        /// <param name="numRows"></param>
        /// <returns></returns>
        private EnumExportStatus ExportPortfolioRows(ExposureFilterParams filter, string destfilePath, string expTableName,
          bool printHeader, int numRows, CancellationToken cancelToken)
        {
            // Any resolution other than LocId reads the aggregate table derived from the exposure
            // table name; LocId reads the exposure table itself.
            if( filter.Resolution != EnumResolution.LocId)
                expTableName = TableNameConversions.ExposureToAggregateTableName(expTableName, filter.Resolution);
  
            using (var outfile = new StreamWriter(destfilePath))
            {
                // Offsets start one below the smallest origin file line found in the table, so a
                // minimum line of 1 makes the first page start at offset 0.
                var loadFileStart = _dbExportAccessor.FindMinimumOriginFileLine(expTableName);
                var maxRecords = 10000;
                var startRecord = loadFileStart - 1;
                var lines = Export2CsvString(expTableName, filter, printHeader, startRecord, maxRecords);
                 while (lines != string.Empty)
                 {
                     cancelToken.ThrowIfCancellationRequested();
                     outfile.Write(lines);
                     startRecord += maxRecords;
                     lines = Export2CsvString(expTableName, filter, false, startRecord, maxRecords);
                     // Example with loadFileStart 1 and 20,000 rows: after the first page
                     // startRecord is 10,000, giving 100*9,999/20,000 = 49. After the second page
                     // startRecord is 20,000, giving 99. The loop then fetches an empty page and
                     // stops.
                     Progress = Math.Min(100, 100 * (startRecord - loadFileStart) / Math.Max(1, numRows));
                     
                 }
            }
            // This method only returns Success. Failures surface as exceptions, which
            // Export(Portfolio) turns into a status.
            return EnumExportStatus.Success;
        }
        #endregion 

        /// <summary>
        /// Writes one CSV row per series returned by GetAggregateAalBreakdown, in the column layout
        /// produced by AssembleHeaderCols.
        /// </summary>
        public ExportCompleteOutput ExportAggregateAal(IEnumerable<AggregateAalInfo> exportTables, string destFilePath,
            int simulationYears, EnumResolution targetResolution,  EnumResultPackBreakdown breakdownMethod, CancellationToken cancelToken,
            string resultPackTable, int resultPackId)
        {
            // Starts as ExportIncomplete; both handlers overwrite this status on any exception.
            var ret = new ExportCompleteOutput {Status = EnumExportStatus.ExportIncomplete};
            ret.IsSingletonBundle = _isSingletonJob;
            try
            {
                // This is thrown before any file is opened and ends up in the general handler as
                // UnknownException.
                if( simulationYears <= 0 )
                    throw new ArgumentException("Simulation Years for the Aggregate is Invalid");
                using ( var outfile = new StreamWriter(destFilePath) )
                {
                  // ToList enumerates the breakdown once, supplies Count for NumRowsExported, and
                  // lets the header be built from the same list the rows use.
                  var aalInfo = _dbAccessor.GetAggregateAalBreakdown(exportTables, simulationYears, targetResolution, breakdownMethod, resultPackTable, resultPackId).ToList();
                    var headers = Accessor.AssembleHeaderCols(aalInfo, targetResolution);
                    outfile.WriteLine(string.Join(",", headers.Select(h => h.Name)));
                    var sb = new StringBuilder();
                    // Rows are collected in memory and written in one Write after the loop.
                    foreach( var series in aalInfo )
                    {
                        sb.AppendLine(string.Join(",", GetRowFromAalResults(headers, series)));
                    }

                    ret.NumRowsExported = aalInfo.Count;
                    outfile.Write(sb.ToString());
                }
                ret.Description = "Aggregate AAL results exported to ";
                ret.ExportFilePath = destFilePath;
                ret.Status = EnumExportStatus.Success;
            }
            catch( DbException e )
            {
                HandleDatabaseException(ret, e, destFilePath);
            }
            catch( Exception e )
            {
                HandleOtherException(ret, e, destFilePath);
            }

            return ret;
        }

        /// <summary>
        /// Returns one value per header, in header order, so every data row lines up with the
        /// header line written by ExportAggregateAal.
        /// </summary>
        private static IEnumerable<string> GetRowFromAalResults(IEnumerable<IdColumn> headers, AggregateAalResult aalResult)
        {
            // AssembleHeaders() ensures that the headers are in proper sequence
            // location ID (if used)
            // location name (-1)
            // totals (-2)
            var values = new List<string>();
            foreach( var col in headers )
            {
                // A header id serves either as an auxiliary column marker (cast to
                // EnumAuxColumnIds) or as a group id.
                switch( (EnumAuxColumnIds)col.Id )
                {
                    case EnumAuxColumnIds.RegionColumnId:
                        values.Add(aalResult.RegionId);
                        break;
                    case EnumAuxColumnIds.RegionColumnName:
                        values.Add(aalResult.RegionName);
                        break;
                    case EnumAuxColumnIds.TotalsColumnId:
                        // Invariant culture keeps '.' as the decimal separator. A locale that uses
                        // ',' would otherwise split one value across two columns, because these
                        // values are not quoted.
                        values.Add(aalResult.SubTotalAal.ToString(CultureInfo.InvariantCulture));
                        break;
                    default:
                    {
                        // Any other id is a group id. A group missing from this result's
                        // GroupedAals is written as "0", which keeps the column count equal to the
                        // header's. If several entries share the id, only the first one is used.
                        var aalDatum = aalResult.GroupedAals.FirstOrDefault(a => a.GroupId == col.Id);
                        var dataValStr = aalDatum?.Aal.ToString(CultureInfo.InvariantCulture) ?? "0";
                        values.Add(dataValStr);
                    }
                        break;
                }
            }

            return values;
        }
        /// <summary>
        /// Export the list of gross AALs per region
        /// </summary>
        /// <param name="res">a single result</param>
        /// <param name="destFilePath">the export file path</param>
        /// <param name="targetResolution"> the region type </param>
        /// <param name="cancelToken">IO cancellation token</param>
        /// <returns></returns>
        public ExportCompleteOutput ExportAal(EFModel.Result res, string destFilePath, EnumResolution targetResolution, CancellationToken cancelToken)
        {
            var ret = new ExportCompleteOutput {Status = EnumExportStatus.ExportIncomplete};
            ret.IsSingletonBundle = _isSingletonJob;
            try
            {
                // The accessor returns a table already shaped for output, and ExportAalAux writes
                // it as it stands.
                var dtbLoss = _dbAccessor.AalBreakdownDataTable(res.LossTableName, targetResolution, res.Id, res.SimulationYears);
                ExportAalAux(dtbLoss, destFilePath, ret);
            }
            catch (DbException e) { HandleDatabaseException(ret, e, destFilePath); }
            catch (Exception e) { HandleOtherException(ret, e, destFilePath); }
            return ret;
        }

        public ExportCompleteOutput ExportStructureAal( EFModel.StructureAggregate res, string destFilePath, EnumResolution targetResolution, CancellationToken cancellationToken)
        {
            var ret = new ExportCompleteOutput {Status = EnumExportStatus.ExportIncomplete};
            ret.IsSingletonBundle = _isSingletonJob;
            try
            {
                // SimulationYears.Value throws InvalidOperationException when it is null, and the
                // general handler reports that as UnknownException.
                var dtbLoss = _dbAccessor.StructureAalBreakdownDataTable(res, targetResolution, res.Id, res.SimulationYears.Value);
                ExportAalAux(dtbLoss, destFilePath, ret);
            }
            catch (DbException e) { HandleDatabaseException(ret, e, destFilePath); }
            catch (Exception e) { HandleOtherException(ret, e, destFilePath); }
            return ret;
        }

        /// <summary>
        /// Writes the whole table, with a header row, in one piece, with no paging and no
        /// cancellation check. The row count is read before the table is disposed, and the text is
        /// written afterwards. The table passed in is disposed here, so callers must not use it
        /// after this call. Exceptions go up to the calling method's handlers.
        /// </summary>
        private void ExportAalAux(DataTable dtbLoss, string destFilePath, ExportCompleteOutput ret)
        {
            using (var outfile = new StreamWriter(destFilePath))
            {
                var results = WriteTableRows(dtbLoss, true);
                ret.NumRowsExported = dtbLoss.Rows.Count;
                dtbLoss.Dispose();
                outfile.Write(results.ToString());
            }
            ret.Description = "AAL results exported to ";
            ret.ExportFilePath = destFilePath;
            ret.Status = EnumExportStatus.Success;
        }

        /// <summary>
        /// Writes aggregate CEDE ep 
        /// </summary>
        /// <param name="annualsData"></param>
        /// <param name="destFilePath"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public ExportCompleteOutput ExportAnnuals(List<List<PerilGraphDatum>> annualsData, string destFilePath, CancellationToken token)
        {
            // Builds two sibling paths. For example, C:\out\run1.csv gives run1_AEP.csv and
            // run1_OEP.csv in C:\out, while C:\out\loss_AEP.csv keeps its name and pairs with
            // loss_OEP.csv. Replace swaps every "_AEP" in the name.
            var dirPath = Path.GetDirectoryName(destFilePath);
            var ext = Path.GetExtension(destFilePath);
            // The fallback name is used when GetFileNameWithoutExtension returns null, which
            // happens when the path itself is null.
            var filename = Path.GetFileNameWithoutExtension(destFilePath) ?? "res_AEP";
            if( !filename.EndsWith("_AEP"))
                filename += "_AEP";
            var filenameOep = filename.Replace("_AEP", "_OEP");
            // The directory and file name are joined with a backslash, not with Path.Combine.
            var aepPath = dirPath + "\\" + filename + ext;
            var oepPath = dirPath + "\\" + filenameOep + ext;

            var ret = new ExportCompleteOutput
            {
                IsSingletonBundle = _isSingletonJob
            };
            try
            {
                Status = "Exporting Annuals to File...";
                // annualsData[0] is written to the OEP file and annualsData[1] to the AEP file.
                // Fewer than two lists throws ArgumentOutOfRangeException, which becomes
                // UnknownException. NumRowsExported counts only the OEP rows.
                ret.NumRowsExported = WriteAnnualsDataFile(annualsData[0], oepPath);
                WriteAnnualsDataFile(annualsData[1], aepPath);
                ret.Description = "Aggregate AAL results exported to ";
                // The AEP path is the one reported, even though two files are written.
                ret.ExportFilePath = aepPath;
                ret.Status = EnumExportStatus.Success;
            }
            catch (DbException e) { if (File.Exists(oepPath)) File.Delete(oepPath); HandleDatabaseException(ret, e, aepPath); }
            catch (Exception e) { if (File.Exists(oepPath)) File.Delete(oepPath); HandleOtherException(ret, e, aepPath); }
            return ret;
        }

        /// <summary>
        /// Writes a fixed four-column header and then one line per datum. It returns the number of
        /// data rows, not counting the header.
        /// </summary>
        private static int WriteAnnualsDataFile(IList<PerilGraphDatum> dataList, string filePath)
        {
            using (var outfile = new StreamWriter(filePath))
            {
                var heads = new List<string> { "rank", "gross", "ari", "ep" };
                outfile.WriteLine(string.Join(",", heads));
                var sb = new StringBuilder();
                foreach (var anEvent in dataList)
                {
                    // FormattableString.Invariant formats the numbers with the invariant culture,
                    // so decimals always use '.'.
                    sb.AppendLine(FormattableString.Invariant($"{anEvent.Rank},{anEvent.Gross},{anEvent.Ari},{anEvent.Ep}"));
                }

                outfile.Write(sb.ToString());

            }
            return dataList.Count;
        }
        /// <summary>
        /// creates export file for regional results
        /// </summary>
        /// <param name="res"></param>
        /// <param name="destFilePath"></param>
        /// <param name="nativeResolution"></param>
        /// <param name="targetResolution"></param>
        /// <param name="cancelToken"></param>
        /// <returns></returns>
        public ExportCompleteOutput ExportRegionalResults(EFModel.Result res,  string destFilePath,
         EnumResolution nativeResolution, EnumResolution targetResolution, CancellationToken cancelToken)
        {
            var ret = new ExportCompleteOutput {Status = EnumExportStatus.ExportIncomplete};
            ret.IsSingletonBundle = _isSingletonJob;
            try
            {
                using ( var outfile = new StreamWriter(destFilePath) )
                {
                    // The accessor converts the loss table from the native resolution to the
                    // target one. The whole table is then written at once, with no paging or
                    // cancellation check.
                    var dtbLoss = _dbAccessor.GetRegionalResultsDataTable(res.LossTableName,
                             nativeResolution, targetResolution);
                    var results = WriteTableRows(dtbLoss, true);
                    ret.NumRowsExported = dtbLoss.Rows.Count;
                    dtbLoss.Dispose();
                    outfile.Write(results.ToString());
                }
                ret.Description = "Regional results exported to ";
                ret.ExportFilePath = destFilePath;
                ret.Status = EnumExportStatus.Success;
            }
            catch (DbException e) { HandleDatabaseException(ret, e, destFilePath); }
            catch (Exception e) { HandleOtherException(ret, e, destFilePath); }
            return ret;
        }
        #region Private

        /// <summary>
        /// Converts one page of exposure rows to CSV. LocId fetches detail rows and every other
        /// resolution fetches summary rows. Here maxRecords comes before startRecord, the reverse
        /// of the event delegate's order. A page with no rows and no header gives "", which ends
        /// the ExportPortfolioRows loop.
        /// </summary>
        private string Export2CsvString(string exposureTableName, ExposureFilterParams filter, bool printHeaders,
            int startRecord, int maxRecords)
        {
            // This builder is replaced in both branches; it only gives results a value before they
            // run.
            var results = new StringBuilder();
            if (filter.Resolution == EnumResolution.LocId)
            {
                using ( var dtbLayer = _dbExportAccessor.GetExposureDataTable(exposureTableName, filter, maxRecords, startRecord)  )
                {
                    results = WriteTableRows(dtbLayer, printHeaders);
                }
            }
            else
            {
                using ( var dtbLayer = _dbExportAccessor.GetExposureSummaryDataTable(exposureTableName, filter, maxRecords, startRecord))
                {
                    results = WriteTableRows(dtbLayer, printHeaders);
                }
            }
            return results.ToString();
        }

        /// <summary>
        /// Calls the delegate with the table name, start and page size in that order. The page is
        /// disposed once it has been turned into text.
        /// </summary>
        private string ExportEventsToCsvString(Func<string, int, int, DataTable> getDataTableRows, string eventTableName, bool printHeaders, int startRecord, int maxRecords)
        {
            var dtbLoss = getDataTableRows.Invoke(eventTableName, startRecord, maxRecords);
            var result = WriteTableRows(dtbLoss, printHeaders);
            dtbLoss.Dispose();
            return result.ToString();
        }


        /// <summary>
        /// Converts a DataTable to CSV text: an optional line of column names, then one line per
        /// row. Column names are written without quoting. Zero rows gives only the header, or an
        /// empty string when printHeaders is false.
        /// </summary>
        private static StringBuilder WriteTableRows(DataTable dtb, bool printHeaders)
        {
            var rows = new StringBuilder();
            #region write the header that holds the attribute names
            if (printHeaders)
            {
                for (var i = 0; i < dtb.Columns.Count; i++)
                {
                    rows.Append(dtb.Columns[i].ColumnName);
                    // The newline follows only the last name, so a table with no columns writes no
                    // header line.
                    if (i != dtb.Columns.Count - 1)
                        rows.Append(",");
                    else rows.AppendLine();
                }
            }
            #endregion

            #region write the data to the files
              for (var i = 0; i < dtb.Rows.Count; i++)
              {
                  for (var j = 0; j < dtb.Columns.Count; j++)
                  {
                      // Convert.ToString turns DBNull into an empty string and formats other
                      // values with the current culture. A decimal comma is therefore caught by
                      // the quoting check below.
                      var item = Convert.ToString(dtb.Rows[i][j]);
                      // A value containing a comma, quote, CR or LF is wrapped in quotes with its
                      // inner quotes doubled. For example, He said "hi", ok becomes "He said
                      // ""hi"", ok".
                      if (item.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0) item = "\"" + item.Replace("\"", "\"\"") + "\"";
                      rows.Append(item);
                      if (j != dtb.Columns.Count - 1)
                          rows.Append(",");
                  }
                  // Every row ends its line here, whatever the number of columns.
                  rows.AppendLine();
              }
            #endregion
            return rows;
            }

# endregion
    }
    }
