using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using Risk.Platform.DbAccess.Accessors;
using Risk.Platform.Logic;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Risk.Platform.DbAccess.Connections;

namespace Risk.Platform.DbAccess.Export
{
    /// <summary>
    /// Writes a portfolio workbook with two optional sheets. "Summary" holds the heading, the
    /// line-of-business table, and the in-scope and out-of-scope tables. "Filtered Portfolio Rows"
    /// holds the exposure rows, streamed in chunks.
    /// </summary>
    public class ExportExcelPortfolio : ExportExcelBase
    {
        private PortfolioExportPackage _portfolioData;
        private readonly ConduitService _conduit;
        private ExportAccessor _exportAccessor;


        /// <summary>
        /// Constructor for creating an Excel export for a portfolio
        /// </summary>
        /// <param name="conduit"> Database  conduit pass on to data accessor</param> 
        /// <param name="filePath"> File path for writing out Excel file</param> 
        /// <param name="portfolioData"> <see cref="ExportPackageBase"/></param> 
        /// <param name="options"> <see cref="MultiExportOptions"/></param> 
        /// <param name="cancelToken">Cancellation token</param> 
        /// <param name="isSingletonJob">flag is Singleton job: true = Singleton job </param> 
        public ExportExcelPortfolio(ConduitService conduit, string filePath, ExportPackageBase portfolioData, MultiExportOptions options, System.Threading.CancellationToken cancelToken, bool isSingletonJob) : base(conduit, filePath, portfolioData, options, cancelToken, isSingletonJob)
        {
            _conduit = conduit;
        }

        /// <summary>
        /// Function to export the portfolio Excel data and return structure with export information.
        /// Will export a worksheet of scope and out of scope, 
        /// and a worksheet with the filtered exposure rows
        /// </summary>
        /// <returns><see cref="ExportCompleteOutput"/></returns>
        public ExportCompleteOutput Export()
        {
            // This check runs before the cast below. An export with nothing selected returns the
            // empty-export result without touching ExportData.
            if (IsOptionsEmpty())
            {
                return EmptyExportErrorExport();
            }

            // ExportData must be a PortfolioExportPackage. The cast runs outside the try in
            // BuildPortfolioWorkbook, so a wrong type throws to the caller instead of becoming an
            // error result.
            _portfolioData = (PortfolioExportPackage)ExportData;
            _exportAccessor = new ExportAccessor(_conduit, _portfolioData.ExposureTableName, _portfolioData.Filters);

            return BuildPortfolioWorkbook();
        }

        /// <summary>
        /// Build entire portfolio Excel Workbook
        /// </summary>
        private ExportCompleteOutput BuildPortfolioWorkbook()
        {
            // Starts out as a success. Only the two catch blocks below get a chance to record a
            // failure on it.
            var output = new ExportCompleteOutput { Status = EnumExportStatus.Success, ExportFilePath = FilePath, Description = "Excel workbook exported to ", IsSingletonBundle = IsSingletonJob };
            try
            {
                // Create IO stream and create a workbook and stlye sheet
                using (SpreadsheetDocument thisDocument = SpreadsheetDocument.Create(FilePath, SpreadsheetDocumentType.Workbook))
                {
                    // Runs after the file has been created. OperationCanceledException is not a
                    // DbException, so cancellation lands in the general catch and is reported
                    // through HandleGeneralError rather than rethrown.
                    CancelToken.ThrowIfCancellationRequested();
                    Progress = 0;

                    WorkbookPart workbookPart = thisDocument.AddWorkbookPart();
                    // Fixed relationship id for the styles part. Worksheet parts added afterwards
                    // receive generated ids that do not collide with it.
                    WorkbookStylesPart workbookStylesPart = workbookPart.AddNewPart<WorkbookStylesPart>("rId5");
                    GenerateWorkbookStylesContent(workbookStylesPart);
                    string summarySheetRelId = null;

                    // Build the summary sheet in-memory
                    if (Options.IncludeSummary)
                    {
                        Status = "Writing Summary";
                        WorksheetPart summaryPart = workbookPart.AddNewPart<WorksheetPart>();
                        // The id is kept because the Sheet entry built at the end must reference
                        // this part by it.
                        summarySheetRelId = workbookPart.GetIdOfPart(summaryPart);
                        GeneratePortfolioSummarySheet(summaryPart);
                    }

                    Progress = 5;

                    // Build the exposure details sheet in-memory
                    string exposureListSheetRelId = null;
                    if (Options.IncludeEventList)
                    {
                        Status = "Writing Exposures List";
                        WorksheetPart exposureListPart = workbookPart.AddNewPart<WorksheetPart>();
                        exposureListSheetRelId = workbookPart.GetIdOfPart(exposureListPart);
                        // NumRowsExported is set only when the exposure list is written. With
                        // IncludeEventList off it keeps its default.
                        output.NumRowsExported = WriteExposureRowsSheet(exposureListPart);
                    }

                    Progress = 100;

                    Status = "Complete";
                    // Sheet entries are added only after every part exists. Tab order follows
                    // append order. SheetId only has to be unique, so the gap between 1 and 3 is
                    // allowed.
                    Sheets sheets = new Sheets();
                    if (Options.IncludeSummary)
                    {
                        sheets.Append(new Sheet { Name = "Summary", SheetId = 1, Id = summarySheetRelId });
                    }

                    if (Options.IncludeEventList)
                    {
                        sheets.Append(new Sheet { Name = "Filtered Portfolio Rows", SheetId = 3, Id = exposureListSheetRelId });
                    }

                    // The workbook element is built last, once all relationship ids are known.
                    // fileVersion has to precede sheets because the spreadsheet schema orders them
                    // that way.
                    var workbook = new Workbook();
                    var fileVersion = new FileVersion { ApplicationName = "Microsoft Office Excel" };
                    workbook.Append(fileVersion);
                    workbook.Append(sheets);
                    thisDocument.WorkbookPart.Workbook = workbook;
                    thisDocument.WorkbookPart.Workbook.Save();
                    thisDocument.Close();
                }
            }
            catch (DbException e)
            {
                HandleDatabaseError(output, e);
            }
            catch (Exception e)
            {
                HandleGeneralError(output, e);
            }

            return output;
        }

        /// <summary>
        /// Build the exposures sheet with a table of exposures.
        /// Get a data table of the exposures associated with the filters applied.
        /// A chunk of exposures will be gotten in repeated data reads and then the rows
        /// built from these data table constructs.
        /// </summary>
        /// <param name="worksheetPart">in memory Excel file</param>
        /// <returns>number of rows exported</returns>
        private int WriteExposureRowsSheet(WorksheetPart worksheetPart)
        {
            int skipRows = 0;
            // Rows are streamed to the part chunk by chunk instead of built as a DOM, so the whole
            // result set is never held in memory at once. The finally closes the writer on
            // cancellation or a read error too.
            OpenXmlWriter writer = OpenXmlWriter.Create(worksheetPart);
            try
            {
                writer.WriteStartElement(new Worksheet());
                writer.WriteStartElement(new SheetData());

                // The count is used only for the progress figure. Zero is raised to 1 so the
                // division in the loop cannot divide by zero.
                var numRowsToGet = _exportAccessor.GetExposureDataTableNumRows(_portfolioData.ExposureTableName, _portfolioData.Filters);
                if (numRowsToGet == 0)
                {
                    numRowsToGet = 1;
                }

                // The row counter must start at 1 because the header is the first row.
                GenerateRowsInx = 1;

                // The first chunk is read before the loop so its columns can supply the header
                // row.
                System.Data.DataTable dataTable = _exportAccessor.GetExposureDataTable(_portfolioData.ExposureTableName, _portfolioData.Filters, LargeExportChunkSize, skipRows);
                WriteHeadersRow(writer, dataTable);
                bool done = WriteRowsFromDataTable(writer, dataTable);
                while (!done)
                {
                    // Cancellation is honoured only between chunks, never inside one.
                    CancelToken.ThrowIfCancellationRequested();
                    skipRows += LargeExportChunkSize;
                    dataTable = _exportAccessor.GetExposureDataTable(_portfolioData.ExposureTableName, _portfolioData.Filters, LargeExportChunkSize, skipRows);
                    done = WriteRowsFromDataTable(writer, dataTable);
                    // Maps rows read onto 5–85 percent, matching the 5 set before and the 100 set
                    // after. For example, 10,000 rows with skipRows 2,500 gives 5 + 80 × 2,500 /
                    // 10,000 = 25. Multiplying before dividing keeps integer division from
                    // truncating to zero.
                    Progress = System.Math.Min(85, 5 + 80 * System.Math.Min(skipRows, numRowsToGet) / numRowsToGet);
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            finally
            {
                writer.Close();
            }
            // The counter started at 1 and also counted the header, so both are taken off. If the
            // header and 3 data rows each advance it, it ends at 5 and 3 is returned.
            return (int)GenerateRowsInx - 2;
        }

        /// <summary>
        /// Build portfolio summary Excel sheet with Summary, In-Scope list, and Out-of-Scope list
        /// </summary>
        /// <param name="worksheetPart">in memory Excel file</param>
        private void GeneratePortfolioSummarySheet(WorksheetPart worksheetPart)
        {
            Worksheet worksheet = new Worksheet();
            SheetData sheetData = new SheetData();

            //define column widths
            Columns columns = new Columns();
            columns.Append(CreateColumnData(1, 4, 18));
            columns.Append(CreateColumnData(5, 9, 22.5));
            worksheet.Append(columns);

            // The heading occupies rows 1–4. Each builder takes the row to start at and returns
            // the last row it wrote, which keeps RowIndex strictly ascending as sheet data
            // requires. Adding 2 leaves one blank row between sections.
            uint rinx = BuildPortfolioHeading(sheetData);
            rinx = BuildPortfolioSummaryTable(sheetData, rinx + 2);

            //In-scope section
            uint rinx1 = rinx + 2;
            //Add A
            Row row1 = new Row() { RowIndex = rinx1 };
            row1.Append(CreateTextCell("A", rinx1, "In Scope", SubHeadBoldCellFmt));
            sheetData.Append(row1);
            // With an empty list only the header row is written, and that row is returned.
            rinx = BuildScopeSummaryTable(sheetData, rinx1 + 1, _portfolioData.AccountedInfo);

            //Out-of-scope section
            uint rinx2 = rinx + 2;
            //Add A
            Row row2 = new Row() { RowIndex = rinx2 };
            row2.Append(CreateTextCell("A", rinx2, "Out of Scope", SubHeadBoldCellFmt));
            sheetData.Append(row2);
            rinx = BuildScopeSummaryTable(sheetData, rinx2 + 1, _portfolioData.ExcludedInfo);

            worksheet.Append(sheetData);
            worksheetPart.Worksheet = worksheet;
            worksheetPart.Worksheet.Save();
        }

        /// <summary>
        /// Build a table on a spreadsheet with all the portfolio summary information
        /// </summary>
        /// <param name="sheetData">object representing Excel sheet</param>
        /// <param name="lastrow">Last row of Excel sheet</param>
        /// <returns>Last row of exporting spread sheet</returns>
        private uint BuildPortfolioSummaryTable(SheetData sheetData, uint lastrow)
        {
            // lastrow is the row the header goes on, not a row already used. The method returns
            // the last data row, or the header row when SummaryInfo is empty. Column A is left
            // empty.
            uint rinx = lastrow;

            // Add All Line of Business heading
            Row row = new Row() { RowIndex = rinx };
            row.Append(CreateTextCell("B", rinx, "Line Of Business", TabHeadCellFmt));
            row.Append(CreateTextCell("C", rinx, "No. of Exposures", TabHeadCellFmt));
            row.Append(CreateTextCell("D", rinx, "No. of Locations", TabHeadCellFmt));
            row.Append(CreateTextCell("E", rinx, "Total Sum Insured", TabHeadCellFmt));
            row.Append(CreateTextCell("F", rinx, "Average Sum Insured", TabHeadCellFmt));
            row.Append(CreateTextCell("G", rinx, "Max Sum Insured", TabHeadCellFmt));
            row.Append(CreateTextCell("H", rinx, "Standard Deviation", TabHeadCellFmt));
            sheetData.Append(row);

            // Add chart data
            foreach (PortfolioSummary chartDataRow in _portfolioData.SummaryInfo)
            {
                rinx++;
                row = new Row() { RowIndex = rinx };
                row.Append(CreateTextCell("B", rinx, chartDataRow.LineOfBusiness, null));
                row.Append(CreateNumberCell("C", rinx, chartDataRow.NumExposures, NormalIntFmt));
                row.Append(CreateNumberCell("D", rinx, chartDataRow.NumLocations, NormalIntFmt));
                row.Append(CreateNumberCell("E", rinx, chartDataRow.TotalSumInsured, NormalDollarFmt));
                row.Append(CreateNumberCell("F", rinx, chartDataRow.AverageSumInsured, NormalDollarFmt));
                row.Append(CreateNumberCell("G", rinx, chartDataRow.MaxSumInsured, NormalDollarFmt));
                row.Append(CreateNumberCell("H", rinx, chartDataRow.StandardDeviation, null));

                sheetData.Append(row);
            }
            return rinx;
        }

        /// <summary>
        /// Build a table on a spreadsheet with all the portfolio scope information
        /// </summary>
        /// <param name="sheetData">object representing Excel sheet</param>
        /// <param name="lastrow">Last row of Excel sheet</param>
        /// <returns>Last row of exporting spread sheet</returns>
        private uint BuildScopeSummaryTable(SheetData sheetData, uint lastrow, IEnumerable<PortfolioSummary> scopeBodyData)
        {
            uint rinx = lastrow;

            // Add All Line of Business heading
            Row row = new Row() { RowIndex = rinx };
            row.Append(CreateTextCell("A", rinx, "Model", TabHeadCellFmt));
            row.Append(CreateTextCell("B", rinx, "Line Of Business", TabHeadCellFmt));
            row.Append(CreateTextCell("C", rinx, "No. of Exposures", TabHeadCellFmt));
            row.Append(CreateTextCell("D", rinx, "No. of Locations", TabHeadCellFmt));
            row.Append(CreateTextCell("E", rinx, "Total Sum Insured", TabHeadCellFmt));
            row.Append(CreateTextCell("F", rinx, "Percent Sum Insured", TabHeadCellFmt));
            row.Append(CreateTextCell("G", rinx, "Average Sum Insured", TabHeadCellFmt));
            row.Append(CreateTextCell("H", rinx, "Max Sum Insured", TabHeadCellFmt));
            row.Append(CreateTextCell("I", rinx, "Standard Deviation", TabHeadCellFmt));
            sheetData.Append(row);

            //Add section summary
            rinx = BuildScopeBody(sheetData, rinx, scopeBodyData);

            return rinx;
        }

        /// <summary>
        /// rinx is the header row. Each entry goes on the next row, and the method returns the last
        /// row written, or the header row when the list is empty. Column F gets a percent format,
        /// so FracSumInsured is expected as a fraction.
        /// </summary>
        private uint BuildScopeBody(SheetData sheetData, uint rinx, IEnumerable<PortfolioSummary> scopeBodyData)
        {
            foreach (PortfolioSummary scopeDataRow in scopeBodyData)
            {
                rinx++;
                Row row = new Row() { RowIndex = rinx };
                row.Append(CreateTextCell("A", rinx, scopeDataRow.ModelName, null));
                row.Append(CreateTextCell("B", rinx, scopeDataRow.LineOfBusiness, null));
                row.Append(CreateNumberCell("C", rinx, scopeDataRow.NumExposures, NormalIntFmt));
                row.Append(CreateNumberCell("D", rinx, scopeDataRow.NumLocations, NormalIntFmt));
                row.Append(CreateNumberCell("E", rinx, scopeDataRow.TotalSumInsured, NormalDollarFmt));
                row.Append(CreateNumberCell("F", rinx, scopeDataRow.FracSumInsured, NormalPercentFmt));
                row.Append(CreateNumberCell("G", rinx, scopeDataRow.AverageSumInsured, NormalDollarFmt));
                row.Append(CreateNumberCell("H", rinx, scopeDataRow.MaxSumInsured, NormalDollarFmt));
                row.Append(CreateNumberCell("I", rinx, scopeDataRow.StandardDeviation, null));
                sheetData.Append(row);
            }

            return rinx;
        }

        /// <summary>
        /// Build heading for a portfolio export
        /// </summary>
        /// <param name="sheetData"> represents the Excel sheet</param>
        /// <returns>Last row of the heading</returns>
        private uint BuildPortfolioHeading(SheetData sheetData)
        {
            // Rows 1–4 are fixed, so this always returns 4. Each StyleFillRowToEnd call starts at
            // the first column the row has not already written: 2 after A, and 3 after A and B.
            uint rinx = 1;
            Row row = new Row() { RowIndex = rinx, Height = 21.0500, DyDescent = 0.3500 };
            row.Append(CreateTextCell("A", rinx, _portfolioData.Title, TitleHeadCellFmt));
            StyleFillRowToEnd(rinx, row, 2, 10, NormalHeadCellFmt);
            sheetData.Append(row);

            rinx = 2;
            row = new Row() { RowIndex = rinx };
            row.Append(CreateTextCell("A", rinx, "Resolution:", NormalHeadCellFmt));
            row.Append(CreateTextCell("B", rinx, ResolutionLookup.ToDisplayString(_portfolioData.Resolution), NormalHeadCellFmt));
            StyleFillRowToEnd(rinx, row, 3, 10, NormalHeadCellFmt);
            sheetData.Append(row);

            rinx = 3;
            row = new Row() { RowIndex = rinx };
            row.Append(CreateTextCell("A", rinx, "Currency:", NormalHeadCellFmt));
            row.Append(CreateTextCell("B", rinx, _portfolioData.BaseCurrency, NormalHeadCellFmt));
            StyleFillRowToEnd(rinx, row, 3, 10, NormalHeadCellFmt);
            sheetData.Append(row);

            rinx = 4;
            row = new Row() { RowIndex = rinx };
            row.Append(CreateTextCell("A", rinx, _portfolioData.WorkbenchVersionInfo, NormalHeadCellFmt));
            StyleFillRowToEnd(rinx, row, 2, 10, NormalHeadCellFmt);
            sheetData.Append(row);

            return rinx;
        }
    }
}
