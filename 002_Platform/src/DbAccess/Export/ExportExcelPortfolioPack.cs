/*
 * Writes a portfolio export package to an Excel workbook with the Open XML SDK; the workbook holds
 * at most one sheet, "Summary", and only when the options ask for it. Export checks the options
 * first and returns EmptyExportErrorExport's result before anything is built. Otherwise it casts
 * the package to PortfolioExportPackage and keeps it in a field that every table builder reads.
 * The summary sheet is laid out top-down: each helper takes the row to start on and returns the
 * last row it wrote, and the caller places the next block from that value. Exceptions raised while
 * building are caught and passed, with the output object, to HandleDatabaseError or
 * HandleGeneralError.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Risk.Platform.DbAccess.Accessors;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Export
{
    public class ExportExcelPortfolioPack : ExportExcelBase
    {
        /// <summary>
        /// Set only by Export, after the options check; every builder below dereferences it, so
        /// they depend on Export having run first.
        /// </summary>
        PortfolioExportPackage _portfolioData;

        public ExportExcelPortfolioPack(ConduitService conduit, string filePath, ExportPackageBase portfolioData, MultiExportOptions options, 
                                        CancellationToken cancelToken, bool isSingletonJob)
                                      : base(conduit, filePath, portfolioData, options, cancelToken, isSingletonJob)
        { }

        public ExportCompleteOutput Export()
        {
            // No Options specified - short circuit, create our error report, and return...
            if (IsOptionsEmpty())
                return EmptyExportErrorExport();

            // This cast throws if ExportData is another ExportPackageBase subtype, and it runs
            // outside the try block, so that exception reaches the caller instead of the error
            // handlers.
            _portfolioData = (PortfolioExportPackage) ExportData;

            return BuildPortfolioWorkbook();
        }

        ExportCompleteOutput BuildPortfolioWorkbook()
        {
            // Starts as Success; the catch blocks receive this same object, and it is returned
            // whether or not an exception occurred.
            var output = new ExportCompleteOutput {
                Status = EnumExportStatus.Success, ExportFilePath = FilePath, Description = "Excel workbook exported to ",
                IsSingletonBundle = IsSingletonJob
            };

            try
            {
                using (var myDoc = SpreadsheetDocument.Create(FilePath, SpreadsheetDocumentType.Workbook))
                {
                    // Cancellation is checked once, after the file has been created. The resulting
                    // OperationCanceledException is not a DbException, so it lands in the general
                    // catch.
                    CancelToken.ThrowIfCancellationRequested();
                    Progress = 0;

                    var workbookpart1 = myDoc.AddWorkbookPart();
                    // The styles part is added and filled before any worksheet is generated, so it
                    // already exists when the cells below are written with their format values.
                    var wbsp1 = workbookpart1.AddNewPart<WorkbookStylesPart>("rId5");
                    GenerateWorkbookStylesContent(wbsp1);

                    string summaryId = null;

                    if (Options.IncludeSummary)
                    {
                        Status = "Writing Summary";
                        var worksheetPart1 = workbookpart1.AddNewPart<WorksheetPart>();
                        // The sheet entry built later must carry this relationship id so the
                        // workbook can locate the worksheet part; it stays null when the summary
                        // is skipped.
                        summaryId = workbookpart1.GetIdOfPart(worksheetPart1);
                        GeneratePortfolioSummarySheet(worksheetPart1);
                    }

                    // Progress moves straight from 0 to 100, with no intermediate updates while
                    // the sheet is being generated.
                    Progress = 100;
                    Status = "Complete";

                    // Without IncludeSummary, an empty Sheets element is still appended to the
                    // workbook.
                    var sheets = new Sheets();
                    if (Options.IncludeSummary) { 
                        var swsheet = new Sheet { Name = "Summary", SheetId = 1, Id = summaryId};
                        sheets.Append(swsheet);
                    }

                    var workbook = new Workbook();
                    var fileVer = new FileVersion { ApplicationName = "Microsoft Office Excel" };
                    workbook.Append(fileVer);
                    workbook.Append(sheets);

                    // The workbook root is assigned only after every part has been added, and Save
                    // writes it into the package.
                    myDoc.WorkbookPart.Workbook = workbook;
                    myDoc.WorkbookPart.Workbook.Save();

                    // Close the document.
                    myDoc.Close();
                }
            }
            catch (DbException dbE)
            {
                HandleDatabaseError(output, dbE);
            }
            catch (Exception ex)
            {
                HandleGeneralError(output, ex);
            }

            return output;
        }


        void GeneratePortfolioSummarySheet(WorksheetPart worksheetPart)
        {
            var worksheet = new Worksheet();
            var sheetData = new SheetData();

            var cs = new Columns();
            // Column definitions are appended before SheetData because the spreadsheet schema
            // requires cols to precede sheetData inside a worksheet.
            cs.Append(CreateColumnData(1, 4, 18));
            cs.Append(CreateColumnData(5, 9, 22.5));
            worksheet.Append(cs);

            uint rinx = BuildPortfolioHeading(sheetData);
            // Example: the heading returns 3, so rinx becomes 5, row 4 is left blank, and the
            // "Portfolio Members" label goes on row 5.
            rinx += 2;    // Leave a blank line...

            var drow = new Row { RowIndex = rinx};
            drow.Append(CreateTextCell("A", rinx, "Portfolio Members", SubHeadBoldCellFmt));
            sheetData.Append(drow);
            // The table header goes directly under the label (row 6 in the example). With two
            // members the data fills rows 7–8, the helper returns 8, and adding 2 leaves row 9
            // blank and puts "Summary" on row 10.
            rinx = BuildMemberSummaryTable(sheetData, rinx + 1) + 2;

            drow = new Row { RowIndex = rinx };
            drow.Append(CreateTextCell("A", rinx, "Summary", SubHeadBoldCellFmt));
            sheetData.Append(drow);
            rinx = BuildPortfolioSummaryTable(sheetData, rinx + 1) + 2;

            drow = new Row { RowIndex = rinx };
            drow.Append(CreateTextCell("A", rinx, "In Scope", SubHeadBoldCellFmt));
            sheetData.Append(drow);
            rinx = BuildScopeSummaryTable(sheetData, rinx + 1, _portfolioData.AccountedInfo) + 2;

            drow = new Row { RowIndex = rinx };
            drow.Append(CreateTextCell("A", rinx, "Out of Scope", SubHeadBoldCellFmt));
            sheetData.Append(drow);
            // The return value is dropped because nothing is placed below the out-of-scope table.
            BuildScopeSummaryTable(sheetData, rinx + 1, _portfolioData.ExcludedInfo);

            worksheet.Append(sheetData);
            worksheetPart.Worksheet = worksheet;
            worksheetPart.Worksheet.Save();
        }

        /// <summary>
        /// Writes the header on lastrow and one row per member below it, returning the last row
        /// written; an empty member list returns lastrow itself. Data rows leave column B empty to
        /// sit under the blank header cell.
        /// </summary>
        private uint BuildMemberSummaryTable(SheetData sheetData, uint lastrow)
        {
            uint rinx = lastrow;

            var drow = new Row { RowIndex = rinx };
            drow.Append(CreateTextCell("A", rinx, "Name", TabHeadCellFmt));
            drow.Append(CreateEmptyCell("B", rinx, TabHeadCellFmt));
            drow.Append(CreateTextCell("C", rinx, "Resolution", TabHeadCellFmt));
            drow.Append(CreateTextCell("D", rinx, "No. of Rows", TabHeadCellFmt));
            drow.Append(CreateTextCell("E", rinx, "Total Sum Insured", TabHeadCellFmt));
            drow.Append(CreateTextCell("F", rinx, "Import Date", TabHeadCellFmt));
            sheetData.Append(drow);

            foreach (var rData in _portfolioData.PackMemberInfo)
            {
                rinx++;
                drow = new Row { RowIndex = rinx };
                drow.Append(CreateTextCell("A", rinx, rData.Name));
                drow.Append(CreateTextCell("C", rinx, ResolutionLookup.ToDisplayString(rData.Resolution)));
                drow.Append(CreateNumberCell("D", rinx, rData.RowCount, NormalIntFmt));
                drow.Append(CreateNumberCell("E", rinx, rData.TotalSumInsured, NormalDollarFmt));
                // The import date is written as formatted text, not as a numeric date value, so
                // Excel treats it as a string.
                drow.Append(CreateTextCell("F", rinx, rData.ImportDate.ToString("dd-MM-yyyy HH:mm:ss")));
                sheetData.Append(drow);
            }

            return rinx;
        }

        /// <summary>
        /// Same start-row and return contract as the member table, but the columns begin at B,
        /// leaving A empty.
        /// </summary>
        private uint BuildPortfolioSummaryTable(SheetData sheetData, uint lastrow)
        {
            uint rinx = lastrow;

            var drow = new Row { RowIndex = rinx };
            drow.Append(CreateTextCell("B", rinx, "Line Of Business", TabHeadCellFmt));
            drow.Append(CreateTextCell("C", rinx, "No. of Exposures", TabHeadCellFmt));
            drow.Append(CreateTextCell("D", rinx, "No. of Locations", TabHeadCellFmt));
            drow.Append(CreateTextCell("E", rinx, "Total Sum Insured", TabHeadCellFmt));
            sheetData.Append(drow);

            foreach (var rData in _portfolioData.SummaryInfo)
            {
                rinx++;
                drow = new Row { RowIndex = rinx };
                drow.Append(CreateTextCell("B", rinx, rData.LineOfBusiness));
                drow.Append(CreateNumberCell("C", rinx, rData.NumExposures, NormalIntFmt));
                drow.Append(CreateNumberCell("D", rinx, rData.NumLocations, NormalIntFmt));
                drow.Append(CreateNumberCell("E", rinx, rData.TotalSumInsured, NormalDollarFmt));
                sheetData.Append(drow);
            }

            return rinx;
        }

        /// <summary>
        /// Shared by the in-scope and out-of-scope blocks, which differ only in the rows they pass;
        /// the header is written at lastrow.
        /// </summary>
        private uint BuildScopeSummaryTable(SheetData sheetData, uint lastrow, IEnumerable<PortfolioSummary> scopeBodyData)
        {
            uint rinx = lastrow;

            var drow = new Row { RowIndex = rinx };
            drow.Append(CreateTextCell("A", rinx, "Model", TabHeadCellFmt));
            drow.Append(CreateTextCell("B", rinx, "Line Of Business", TabHeadCellFmt));
            drow.Append(CreateTextCell("C", rinx, "No. of Exposures", TabHeadCellFmt));
            drow.Append(CreateTextCell("D", rinx, "No. of Locations", TabHeadCellFmt));
            drow.Append(CreateTextCell("E", rinx, "Total Sum Insured", TabHeadCellFmt));
            drow.Append(CreateTextCell("F", rinx, "Percent Sum Insured", TabHeadCellFmt));
            sheetData.Append(drow);

            // The header row index is passed in, and BuildScopeBody increments it before each
            // entry. The first data row is therefore header + 1, and an empty sequence returns the
            // header row.
            rinx = BuildScopeBody(sheetData, rinx, scopeBodyData);

            return rinx;
        }

        private uint BuildScopeBody(SheetData sheetData, uint rinx, IEnumerable<PortfolioSummary> scopeBodyData)
        {
            foreach (var rData in scopeBodyData)
            {
                rinx++;
                var drow = new Row { RowIndex = rinx };
                drow.Append(CreateTextCell("A", rinx, rData.ModelName));
                drow.Append(CreateTextCell("B", rinx, rData.LineOfBusiness));
                drow.Append(CreateNumberCell("C", rinx, rData.NumExposures, NormalIntFmt));
                drow.Append(CreateNumberCell("D", rinx, rData.NumLocations, NormalIntFmt));
                drow.Append(CreateNumberCell("E", rinx, rData.TotalSumInsured, NormalDollarFmt));
                // The raw FracSumInsured value is stored and styled with NormalPercentFmt.
                drow.Append(CreateNumberCell("F", rinx, rData.FracSumInsured, NormalPercentFmt));
                sheetData.Append(drow);
            }

            return rinx;
        }

        /// <summary>
        /// Always writes exactly rows 1–3 (title, currency, version info) and returns 3. Each
        /// StyleFillRowToEnd call starts one column past the last cell written: 2 for the one-cell
        /// rows and 3 for the currency row.
        /// </summary>
        private uint BuildPortfolioHeading(SheetData sheetData)
        {
            uint rinx = 1;

            // Only the title row gets an explicit height; the other rows keep the default.
            var drow = new Row { RowIndex = rinx, Height = 21, DyDescent = 0.35 };
            drow.Append(CreateTextCell("A", rinx, _portfolioData.Title, TitleHeadCellFmt));
            StyleFillRowToEnd(rinx, drow, 2, 10, NormalHeadCellFmt);
            sheetData.Append(drow);

            rinx = 2;
            drow = new Row { RowIndex = rinx };
            drow.Append(CreateTextCell("A", rinx, "Currency:", NormalHeadCellFmt));
            drow.Append(CreateTextCell("B", rinx, _portfolioData.BaseCurrency, NormalHeadCellFmt));
            StyleFillRowToEnd(rinx, drow, 3, 10, NormalHeadCellFmt);
            sheetData.Append(drow);

            rinx = 3;
            drow = new Row { RowIndex = rinx};
            drow.Append(CreateTextCell("A", rinx, _portfolioData.WorkbenchVersionInfo, NormalHeadCellFmt));
            StyleFillRowToEnd(rinx, drow, 2, 10, NormalHeadCellFmt);
            sheetData.Append(drow);

            return rinx;
        }

    }
}
