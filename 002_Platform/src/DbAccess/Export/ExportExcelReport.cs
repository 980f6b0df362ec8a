/*
 * Builds an Excel workbook for a loss report from a MultiExportPackage. It writes up to six
 * sheets, chosen by the export options: a summary with a scatter chart and its graph data, a
 * streamed event list, an AAL breakdown, and an AEP/OEP summary with its own chart and data.
 * BuildWorkbook drives the run, creating each worksheet part in turn and collecting its
 * relationship id, and only at the end writes the Sheets list that names and orders the parts. The
 * chart sheets depend on matching strings: the Drawing id written into a worksheet, the id its
 * DrawingsPart is added under, the chart reference id and the ChartPart id must agree, and each
 * series formula names its data sheet by the exact tab name given later. Row positions flow from
 * BuildHeading into the table builders so that each chart sits in a gap of SpaceForGraph rows. The
 * inherited GenerateRowsInx counter is shared by the AAL and event list writers, and each of them
 * resets it to 1.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Charts;
using DocumentFormat.OpenXml.Drawing.Spreadsheet;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Risk.Platform.DbAccess.Accessors;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;
using Text = DocumentFormat.OpenXml.Drawing.Text;
using Run = DocumentFormat.OpenXml.Drawing.Run;
using RunProperties = DocumentFormat.OpenXml.Drawing.RunProperties;
using NumberingFormat = DocumentFormat.OpenXml.Drawing.Charts.NumberingFormat;
using Formula = DocumentFormat.OpenXml.Drawing.Charts.Formula;
using Orientation = DocumentFormat.OpenXml.Drawing.Charts.Orientation;
using OrientationValues = DocumentFormat.OpenXml.Drawing.Charts.OrientationValues;
using Chart = DocumentFormat.OpenXml.Drawing.Charts.Chart;
using Index = DocumentFormat.OpenXml.Drawing.Charts.Index;
using FromMarker = DocumentFormat.OpenXml.Drawing.Spreadsheet.FromMarker;
using ToMarker = DocumentFormat.OpenXml.Drawing.Spreadsheet.ToMarker;
using GraphicFrame = DocumentFormat.OpenXml.Drawing.Spreadsheet.GraphicFrame;
using NonVisualGraphicFrameProperties = DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualGraphicFrameProperties;
using NonVisualDrawingProperties = DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualDrawingProperties;
using NonVisualGraphicFrameDrawingProperties = DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualGraphicFrameDrawingProperties;
using Transform = DocumentFormat.OpenXml.Drawing.Spreadsheet.Transform;
using ClientData = DocumentFormat.OpenXml.Drawing.Spreadsheet.ClientData;
using Drawing = DocumentFormat.OpenXml.Spreadsheet.Drawing;

namespace Risk.Platform.DbAccess.Export
{
    /// <summary>
    /// Excel writer for multi-result loss reports. Export is the entry point and must run before
    /// any private builder, because they all read _reportData and only Export sets it.
    /// </summary>
    public class ExportExcelReport : ExportExcelBase
    {
        /// <summary>
        /// Set by Export from the inherited ExportData. Every sheet builder reads its titles,
        /// summaries, chart limits and format flags from it.
        /// </summary>
        private MultiExportPackage _reportData;
        /// <summary>
        /// Rows reserved for the chart between the heading block and the first table. It sets both
        /// the drawing anchor's last row and the row where the tables begin.
        /// </summary>
        private const uint SpaceForGraph = 22;

        public ExportExcelReport(ConduitService conduit, string filePath, ExportPackageBase exportData, MultiExportOptions options,
            System.Threading.CancellationToken cancelToken, bool isSingletonJob)
            : base(conduit, filePath, exportData, options, cancelToken, isSingletonJob)
        {
        }

        /// <summary>
        /// When no options are selected this returns the base class's empty-export result.
        /// Otherwise it casts the package and builds the file.
        /// </summary>
        public ExportCompleteOutput Export()
        {
            if (IsOptionsEmpty())
            {
                return EmptyExportErrorExport();
            }

            // The cast requires ExportData to be a MultiExportPackage. It runs before
            // BuildWorkbook's try block, so another package type throws out of Export instead of
            // going through the error handlers.
            _reportData = (MultiExportPackage)ExportData;
            return BuildWorkbook();
        }


        /// <summary>
        /// Adds one worksheet part per selected option, in this order: summary, graph data, event
        /// list, AAL table, annuals summary, annuals data. The Sheets element that gives each part
        /// its tab name and SheetId is built afterwards from the collected relationship ids, so a
        /// new sheet needs both a part here and a matching Sheet entry below. The returned output
        /// starts as Success and only the two catch handlers change it.
        /// </summary>
        private ExportCompleteOutput BuildWorkbook()
        {
            ExportCompleteOutput export = new ExportCompleteOutput
            {
                Status = EnumExportStatus.Success,
                ExportFilePath = FilePath,
                Description = "Excel workbook exported to ",
                IsSingletonBundle = IsSingletonJob
            };

            try
            {
                // The using block disposes the document even when a builder throws and the catch
                // handlers below take over.
                using (SpreadsheetDocument spreadsheetDocument = SpreadsheetDocument.Create(FilePath, SpreadsheetDocumentType.Workbook))
                {
                    // Cancellation is checked once before any part is written, and the event list
                    // loop checks it again between chunks.
                    CancelToken.ThrowIfCancellationRequested();

                    Progress = 0;
                    WorkbookPart workbookPart = spreadsheetDocument.AddWorkbookPart();
                    // The styles part is added under the explicit id rId5 and filled before any
                    // sheet is written.
                    WorkbookStylesPart workbookStylesPart = workbookPart.AddNewPart<WorkbookStylesPart>("rId5");
                    GenerateWorkbookStylesContent(workbookStylesPart);



                    // A relationship id stays null when its section is skipped. It is read back
                    // only inside the matching option block when the Sheets list is built.
                    string summaryWorksheetPartRelationshipId = null;
                    string graphDataWorksheetPartRelationshipId = null;
                    if (Options.IncludeSummary)
                    {
                        Status = "Writing Summary";

                        WorksheetPart summaryWorkSheetPart = workbookPart.AddNewPart<WorksheetPart>();
                        summaryWorksheetPartRelationshipId = workbookPart.GetIdOfPart(summaryWorkSheetPart);
                        // GenerateSummarySheet returns the heading's last row, and the chart is
                        // anchored just below it. With a heading ending at row 5, the anchor spans
                        // zero-based marker rows 6 to 27, which are sheet rows 7 to 28, and the
                        // tables start at row 5 + 3 + 22 = 30.
                        uint firstNextRow = GenerateSummarySheet(summaryWorkSheetPart);
                        // The id rId2 must match the Drawing element that GenerateSummarySheet
                        // already appended. The worksheet only stores the id string, so the part
                        // can be added after the worksheet has been saved.
                        DrawingsPart drawingPart = summaryWorkSheetPart.AddNewPart<DrawingsPart>("rId2");
                        GenerateDrawingsPart1Content(drawingPart, "rId1", "Chart 1", firstNextRow + 1, firstNextRow + SpaceForGraph);
                        // The chart is added under rId1, the same id passed above as the chart
                        // reference, which is how the drawing's graphic frame finds it.
                        ChartPart chartPart = drawingPart.AddNewPart<ChartPart>("rId1");
                        // "Graph Data" must equal the tab name given to the graph data sheet
                        // below, because every series formula refers to that sheet by name.
                        GenerateChart(chartPart, "Graph Data", _reportData.SeriesNames, _reportData.ChartMaxLoss);

                        Status = "Writing Graph Data";
                        WorksheetPart graphDataWorksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                        graphDataWorksheetPartRelationshipId = workbookPart.GetIdOfPart(graphDataWorksheetPart);
                        // GraphDataList is written as one four-column block per list. Chart series
                        // i reads block i, so the lists must be in the same order as SeriesNames.
                        GenerateGraphDataSheet(graphDataWorksheetPart, _reportData.GraphDataList);
                    }

                    // Progress is set to fixed milestones around the sections. While streaming,
                    // WriteEventListSheet moves it from 5 up to at most 85.
                    Progress = 5;
                    string eventListWorksheetPartRelationshipId = null;
                    if (Options.IncludeEventList)
                    {
                        Status = "Writing Event List";

                        WorksheetPart wsPart = workbookPart.AddNewPart<WorksheetPart>();
                        eventListWorksheetPartRelationshipId = workbookPart.GetIdOfPart(wsPart);

                        // Picks the row source for the event list. Aggregate structure results use
                        // the structure loss query with the selected aggregate ids. Other
                        // aggregates use the loss query against the result pack with no info
                        // table. Single results look up their event set's info table and use the
                        // single result.
                        if (_reportData.IsAggregate)
                        {
                            if (_reportData.PerilType == EnumPeril.Structure)
                            {
                                export.NumRowsExported = WriteEventListSheet(wsPart, (string databaseTableName, int startRow, int maxRows) =>
                                    DbAccessor.GetStructureLossEventDataTable(databaseTableName, startRow, maxRows,
                                                                              _reportData.EventSetInfo, _reportData.SelectedAggIds, _reportData.IncludeStructureGroundupRetained));
                            }
                            else
                            {
                                // The out count from GetLossEventDataTable is discarded, because
                                // the delegate returns only the table.
                                int dummy;
                                export.NumRowsExported = WriteEventListSheet(wsPart, (string databaseTableName, int startRow, int maxRows) =>
                                                                                        DbAccessor.GetLossEventDataTable(databaseTableName, startRow,
                                                                                                maxRows,
                                                                                                _reportData.EventSetInfo,
                                                                                                Options.LossFilter,
                                                                                                _reportData.EFResultPack, null, out dummy));
                            }
                        }
                        else
                        {
                            int dummy;
                            // The specific event set is resolved once before streaming, so every
                            // chunk query reuses the same info table name.
                            var specificEventSetInfo = EventSets.GetSpecific(_reportData.PerilType, _reportData.CountryCode, _reportData.EvenSetId);
                            string infoTable = specificEventSetInfo.InfoTable;
                            export.NumRowsExported = WriteEventListSheet(wsPart, (string databaseTableName, int startRow, int maxRows) =>
                                                                                    DbAccessor.GetLossEventDataTable(databaseTableName, startRow,
                                                                                                                     maxRows,
                                                                                                                     _reportData.EventSetInfo,
                                                                                                                     Options.LossFilter,
                                                                                                                     _reportData.EFResult,
                                                                                                                     infoTable, out dummy));
                        }
                    }

                    // Progress stays at 95 through the AAL and annuals sections and jumps to 100
                    // only when they finish.
                    Progress = 95;
                    string aalTableWorksheetPartRelationshipId = null;
                    if (Options.IncludeAalTable)
                    {
                        Status = "Writing AAL Table";

                        WorksheetPart wsPart = workbookPart.AddNewPart<WorksheetPart>();
                        aalTableWorksheetPartRelationshipId = workbookPart.GetIdOfPart(wsPart);
                        GenerateAalSheet(wsPart);
                    }


                    string annualsSummaryWorksheetPartRelationshipId = null;
                    string annualsDataWorksheetPartRelationshipId = null;
                    if (Options.IncludeAnnuals)
                    {
                        Status = "Writing Summary";

                        WorksheetPart summaryWorkSheetPart = workbookPart.AddNewPart<WorksheetPart>();
                        annualsSummaryWorksheetPartRelationshipId = workbookPart.GetIdOfPart(summaryWorkSheetPart);
                        // Uses the same layout as the summary branch but with its own ids: the
                        // worksheet's Drawing element uses rId6, and the chart is rId5 within this
                        // drawings part. Relationship ids are scoped to their source part, so this
                        // rId5 is separate from the workbook-level rId5 of the styles part.
                        uint firstNextRow = GenerateAnnualsSheet(summaryWorkSheetPart);
                        DrawingsPart drawingPart = summaryWorkSheetPart.AddNewPart<DrawingsPart>("rId6");
                        GenerateDrawingsPart1Content(drawingPart, "rId5", "Chart 2", firstNextRow + 1, firstNextRow + SpaceForGraph);
                        ChartPart chartPart = drawingPart.AddNewPart<ChartPart>("rId5");
                        List<string> annualsSeriesNames;
                        // These names label the annual data blocks in order. For MultiPeril there
                        // are two series, OEP then AEP. Otherwise every series name gets " AEP"
                        // and is followed by every name with " OEP": names A and B give "A AEP",
                        // "B AEP", "A OEP", "B OEP", and AnnualsDataList must hold its lists in
                        // that order.
                        if (_reportData.PerilType == EnumPeril.MultiPeril)
                        {
                            annualsSeriesNames = new List<string> { "OEP", "AEP" };
                        }
                        else
                        {
                            annualsSeriesNames = _reportData.SeriesNames.Select(ss => ss + " AEP").ToList();
                            annualsSeriesNames.AddRange(_reportData.SeriesNames.Select(ss => ss + " OEP"));
                        }
                        GenerateChart(chartPart, "Annuals Data", annualsSeriesNames, _reportData.ChartAnnualMaxLoss);

                        Status = "Writing Annuals Data";
                        WorksheetPart annualsDataWorksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                        annualsDataWorksheetPartRelationshipId = workbookPart.GetIdOfPart(annualsDataWorksheetPart);
                        // Written with the same layout as the graph data sheet. Its tab name,
                        // "Annuals Data", is the name the annuals chart formulas point at.
                        GenerateGraphDataSheet(annualsDataWorksheetPart, _reportData.AnnualsDataList);

                    }

                    Progress = 100;
                    Status = "Complete";

                    // SheetIds are fixed per section, 1 to 6, rather than counted, so they stay
                    // unique whichever sections are skipped. Tab order follows the append order of
                    // this list.
                    Sheets sheets = new Sheets();
                    if (Options.IncludeSummary)
                    {
                        Sheet sheetSummary = new Sheet() { Name = "Summary", SheetId = 1, Id = summaryWorksheetPartRelationshipId };
                        sheets.Append(sheetSummary);

                        // This name is the one GenerateChart used in the summary chart's series
                        // formulas, so renaming one without the other breaks the chart references.
                        Sheet sheetGraphData = new Sheet() { Name = "Graph Data", SheetId = 2, Id = graphDataWorksheetPartRelationshipId };
                        sheets.Append(sheetGraphData);
                    }
                    if (Options.IncludeEventList)
                    {
                        Sheet sheetEventList = new Sheet() { Name = "Event List", SheetId = 3, Id = eventListWorksheetPartRelationshipId };
                        sheets.Append(sheetEventList);
                    }
                    if (Options.IncludeAalTable)
                    {
                        // The tab name adds the display text of the chosen AAL resolution to "AAL
                        // by ", so it changes with Options.TargetAalResolution.
                        Sheet sheetAalTable = new Sheet()
                        {
                            Name = "AAL by " + ResolutionLookup.ToDisplayString(Options.TargetAalResolution),
                            SheetId = 4,
                            Id = aalTableWorksheetPartRelationshipId
                        };
                        sheets.Append(sheetAalTable);
                    }
                    if (Options.IncludeAnnuals)
                    {
                        Sheet sheetAnnualSummary = new Sheet()
                        {
                            Name = "AEP & OEP",
                            SheetId = 5,
                            Id = annualsSummaryWorksheetPartRelationshipId
                        };
                        sheets.Append(sheetAnnualSummary);


                        Sheet sheetAnnualsData = new Sheet()
                        {
                            Name = "Annuals Data",
                            SheetId = 6,
                            Id = annualsDataWorksheetPartRelationshipId
                        };
                        sheets.Append(sheetAnnualsData);
                    }

                    // The Workbook element is assigned only after every part exists. Its sheet
                    // list references those parts by the relationship ids gathered above.
                    Workbook book = new Workbook();
                    FileVersion fileVersion = new FileVersion() { ApplicationName = "Microsoft Office Excel" };
                    book.Append(fileVersion);
                    book.Append(sheets);
                    spreadsheetDocument.WorkbookPart.Workbook = book;
                    spreadsheetDocument.WorkbookPart.Workbook.Save();
                    // Close the document.
                    spreadsheetDocument.Close();
                }
            }
            catch (DbException db)
            {
                // DbException must be caught before the general Exception handler, because C#
                // rejects a specific catch placed after a broader one. Both handlers update the
                // same export object that is returned.
                HandleDatabaseError(export, db);
            }
            catch (Exception e)
            {
                HandleGeneralError(export, e);
            }


            // The same object is returned for success and failure; its Status field tells them
            // apart.
            return export;
        }

        /// <summary>
        /// Writes the AAL breakdown with its header row at row 1. Aggregate results come back as
        /// AggregateAalResult objects, with headers assembled from them. A single result is read as
        /// a DataTable whose own columns become the headers.
        /// </summary>
        private void GenerateAalSheet(WorksheetPart worksheetPart)
        {
            Worksheet worksheet = new Worksheet();
            SheetData sheetData = new SheetData();

            // GenerateRowsInx is shared with the event list writer, so it is reset here before the
            // header row is written.
            GenerateRowsInx = 1;
            if (_reportData.IsAggregate)
            {
                var aalResults = DbAccessor.GetAggregateAalBreakdown(_reportData.AggregateAalInfos, _reportData.SimulationYears, Options.TargetAalResolution,
                    Options.AggregateBreakdownType, _reportData.LossTableName, _reportData.EFResultPack.Id).ToList();
                // This IdColumn list supplies the header text and, through each Id, the value
                // every row cell takes in GenerateRowsFromDataAalInfo, so the same list must be
                // passed to both.
                List<IdColumn> cols = Accessor.AssembleHeaderCols(aalResults, Options.TargetAalResolution);
                var cols2 = cols.Select(h => h.Name).ToList();
                GenerateHeadersRow(sheetData, cols2);
                GenerateRowsFromDataAalInfo(sheetData, cols, aalResults);
            }
            else
            {
                var dataTable = DbAccessor.AalBreakdownDataTable(_reportData.LossTableName, Options.TargetAalResolution, _reportData.EFResult.Id, _reportData.SimulationYears);
                GenerateHeadersRow(sheetData, dataTable);
                GenerateRowsFromDataTable(sheetData, dataTable);
            }


            worksheet.Append(sheetData);
            worksheetPart.Worksheet = worksheet;
            worksheetPart.Worksheet.Save();
        }


        /// <summary>
        /// Writes one row per AAL result, starting at GenerateRowsInx and advancing it once per
        /// row. Each header column picks its value by Id: the three aux ids map to region id,
        /// region name and subtotal. Every other Id is treated as a group id and looked up in the
        /// result's GroupedAals.
        /// </summary>
        private void GenerateRowsFromDataAalInfo(SheetData sheetData, IEnumerable<IdColumn> headers, IEnumerable<AggregateAalResult> aalResults)
        {
            Row row = new Row
            {
                RowIndex = GenerateRowsInx
            };
            foreach (var item in aalResults)
            {
                // Column numbers start at 1 and follow the header order, so each cell lands under
                // the header written for the same IdColumn.
                var inx = 1;
                foreach (var col in headers)
                {
                    // The switch runs on the cast Id, so a group whose Id equals one of the three
                    // aux ids would be written as that aux column. Group ids therefore have to
                    // differ from them.
                    var auxField = (EnumAuxColumnIds)col.Id;
                    switch (auxField)
                    {
                        case EnumAuxColumnIds.RegionColumnId:
                            int dummy;
                            // Region ids that parse as integers are written as number cells and
                            // all others as text, so "12" becomes numeric and "A12" stays text.
                            bool regionIdBecameInteger = int.TryParse(item.RegionId, out dummy);
                            row.Append(regionIdBecameInteger
                                ? CreateNumberCell(GetExcelColumnName(inx), GenerateRowsInx, item.RegionId)
                                : CreateTextCell(GetExcelColumnName(inx), GenerateRowsInx, item.RegionId));
                            break;
                        case EnumAuxColumnIds.RegionColumnName:
                            row.Append(CreateTextCell(GetExcelColumnName(inx), GenerateRowsInx, item.RegionName));
                            break;
                        case EnumAuxColumnIds.TotalsColumnId:
                            row.Append(CreateNumberCell(GetExcelColumnName(inx), GenerateRowsInx, item.SubTotalAal));
                            break;
                        default:
                            // A missing group, or an AAL under 0.01 in magnitude, is written as 0.
                            // For example, 0.004 gives "0" while -0.02 gives "-0.02". Invariant
                            // culture keeps a dot as the decimal separator whatever the server
                            // culture is.
                            var groupAals = item.GroupedAals.FirstOrDefault(a => a.GroupId == col.Id);
                            string value = "0";
                            if (groupAals != null && Math.Abs(groupAals.Aal) >= 0.01m)
                            {
                                value = groupAals.Aal.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            }
                            row.Append(CreateNumberCell(GetExcelColumnName(inx), GenerateRowsInx, value));
                            break;
                    }
                    inx++;
                }
                // A row is appended only after it has received cells for one result, so an empty
                // result list adds no rows.
                sheetData.Append(row);
                GenerateRowsInx++;
                row = new Row
                {
                    RowIndex = GenerateRowsInx
                };
            }

        }


        /// <summary>
        /// Streams the event list with OpenXmlWriter, pulling LargeExportChunkSize rows at a time
        /// through getDataTableRows(tableName, offset, maxRows), so the list is never held in
        /// memory as a DOM. The first chunk supplies the header columns. Later chunks only add
        /// rows, until WriteRowsFromDataTable reports the end of the data. Returns the number of
        /// data rows written.
        /// </summary>
        private int WriteEventListSheet(WorksheetPart worksheetPart, Func<string, int, int, DataTable> getDataTableRows)
        {
            int offset = 0;

            OpenXmlWriter writer = OpenXmlWriter.Create(worksheetPart);
            try
            {
                writer.WriteStartElement(new Worksheet());
                writer.WriteStartElement(new SheetData());

                // The row count is used only for progress. An empty table is treated as one row so
                // that the progress division below never divides by zero.
                var totalEventRows = DbAccessor.GetRowCount(_reportData.EventTableName);
                if (totalEventRows == 0)
                {
                    totalEventRows = 1;
                }

                GenerateRowsInx = 1;
                //Write first chunk and use the columns from that data table to created the headers.
                DataTable dataTable = getDataTableRows(_reportData.EventTableName, offset, LargeExportChunkSize);
                WriteHeadersRow(writer, dataTable);
                // The first chunk is fetched outside the loop so its columns can define the header
                // row, even when it already holds every row.
                bool isEof = WriteRowsFromDataTable(writer, dataTable);

                while (!isEof)
                {
                    CancelToken.ThrowIfCancellationRequested();

                    // Offsets advance by the chunk size, so chunk n starts at n *
                    // LargeExportChunkSize.
                    offset += LargeExportChunkSize;
                    dataTable = getDataTableRows(_reportData.EventTableName, offset, LargeExportChunkSize);
                    isEof = WriteRowsFromDataTable(writer, dataTable);
                    // Maps rows fetched onto a progress value between 5 and 85. With 100000 total
                    // rows and an offset of 50000, progress is 5 + 80 * 50000 / 100000 = 45.
                    // Offsets past the total are clamped, so the value never exceeds 85.
                    Progress = Math.Min(85, (5 + (80 * Math.Min(offset, totalEventRows)) / totalEventRows));
                }

                // Closes SheetData and then Worksheet, the reverse of the order they were opened.
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            finally
            {
                // Closing in finally releases the part stream even when a chunk query fails or
                // cancellation throws.
                writer.Close();
            }

            // GenerateRowsInx starts at 1. If the write helpers advance it once per row, as
            // GenerateRowsFromDataAalInfo does, a header plus N data rows leaves it at N + 2, and
            // subtracting 2 gives N.
            return (int)GenerateRowsInx - 2;
        }

        /// <summary>
        /// Writes a drawing with one two-cell anchor that holds a graphic frame pointing at a chart
        /// through chartRefIdString. The anchor runs from column 0 to column 10 and from
        /// graphFirstRow to graphLastRow, with fixed offsets inside the corner cells. Marker rows
        /// are zero-based, so a marker row of 6 is the seventh sheet row.
        /// </summary>
        private void GenerateDrawingsPart1Content(DrawingsPart drawingsPart1, string chartRefIdString, string chartName, uint graphFirstRow, uint graphLastRow)
        {
            WorksheetDrawing worksheetDrawing1 = new WorksheetDrawing();
            worksheetDrawing1.AddNamespaceDeclaration("xdr", "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing");
            worksheetDrawing1.AddNamespaceDeclaration("a", "http://schemas.openxmlformats.org/drawingml/2006/main");

            TwoCellAnchor twoCellAnchor1 = new TwoCellAnchor();

            FromMarker fromMarker1 = new FromMarker();
            ColumnId columnId1 = new ColumnId { Text = "0" };
            ColumnOffset columnOffset1 = new ColumnOffset { Text = "209549" };
            RowId rowId1 = new RowId { Text = graphFirstRow.ToString(System.Globalization.CultureInfo.InvariantCulture) };
            RowOffset rowOffset1 = new RowOffset { Text = "90486" };
            fromMarker1.Append(columnId1);
            fromMarker1.Append(columnOffset1);
            fromMarker1.Append(rowId1);
            fromMarker1.Append(rowOffset1);

            ToMarker toMarker1 = new ToMarker();
            ColumnId columnId2 = new ColumnId { Text = "10" };
            ColumnOffset columnOffset2 = new ColumnOffset { Text = "542924" };
            RowId rowId2 = new RowId { Text = graphLastRow.ToString(System.Globalization.CultureInfo.InvariantCulture) };
            RowOffset rowOffset2 = new RowOffset { Text = "114299" };


            toMarker1.Append(columnId2);
            toMarker1.Append(columnOffset2);
            toMarker1.Append(rowId2);
            toMarker1.Append(rowOffset2);

            GraphicFrame graphicFrame1 = new GraphicFrame { Macro = "" };

            NonVisualGraphicFrameProperties nonVisualGraphicFrameProperties1 = new NonVisualGraphicFrameProperties();
            // The drawing object id is fixed at 2. Each chart sheet gets its own drawings part
            // holding a single frame, so the id does not repeat within a part.
            NonVisualDrawingProperties nonVisualDrawingProperties1 = new NonVisualDrawingProperties { Id = (UInt32Value)2U, Name = chartName };
            NonVisualGraphicFrameDrawingProperties nonVisualGraphicFrameDrawingProperties1 = new NonVisualGraphicFrameDrawingProperties();

            nonVisualGraphicFrameProperties1.Append(nonVisualDrawingProperties1);
            nonVisualGraphicFrameProperties1.Append(nonVisualGraphicFrameDrawingProperties1);

            Transform transform1 = new Transform();
            Offset offset1 = new Offset { X = 0L, Y = 0L };
            Extents extents1 = new Extents { Cx = 0L, Cy = 0L };

            transform1.Append(offset1);
            transform1.Append(extents1);

            Graphic graphic1 = new Graphic();

            GraphicData graphicData1 = new GraphicData { Uri = "http://schemas.openxmlformats.org/drawingml/2006/chart" };

            // This id is resolved against the relationships of this drawings part, so the caller
            // must add the ChartPart to drawingsPart1 under the same id.
            ChartReference chartReference1 = new ChartReference { Id = chartRefIdString };
            chartReference1.AddNamespaceDeclaration("c", "http://schemas.openxmlformats.org/drawingml/2006/chart");
            chartReference1.AddNamespaceDeclaration("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");

            graphicData1.Append(chartReference1);
            graphic1.Append(graphicData1);
            graphicFrame1.Append(nonVisualGraphicFrameProperties1);
            graphicFrame1.Append(transform1);
            graphicFrame1.Append(graphic1);
            ClientData clientData1 = new ClientData();

            twoCellAnchor1.Append(fromMarker1);
            twoCellAnchor1.Append(toMarker1);
            twoCellAnchor1.Append(graphicFrame1);
            twoCellAnchor1.Append(clientData1);

            worksheetDrawing1.Append(twoCellAnchor1);
            drawingsPart1.WorksheetDrawing = worksheetDrawing1;
            drawingsPart1.WorksheetDrawing.Save();
        }

        /// <summary>
        /// Builds a smooth-line scatter chart titled with GraphTitle, with one series per name,
        /// each reading two columns from sheetNameForChartData. Both axes are value axes: a base-10
        /// logarithmic bottom axis for ARI, capped at ChartMaxAri, and a left axis for loss running
        /// from 0 to chartMaxLoss. Flags on the report data switch each axis's gridlines on or off.
        /// </summary>
        private void GenerateChart(ChartPart chartPart1, string sheetNameForChartData, IList<string> seriesNames, double chartMaxLoss)
        {
            ChartSpace chartSpace = new ChartSpace();
            EditingLanguage editingLanguage = new EditingLanguage { Val = "en-AU" };
            RoundedCorners roundedCorners = new RoundedCorners { Val = false };

            Chart chart = new Chart();

            Title title = new Title();

            Layout layout = new Layout();
            Overlay overlay1 = new Overlay { Val = false };

            ChartText chartText1 = GenerateChartText();

            title.Append(chartText1);
            title.Append(layout);
            title.Append(overlay1);
            AutoTitleDeleted autoTitleDeleted = new AutoTitleDeleted { Val = false };

            PlotArea plotArea = new PlotArea();
            Layout layout2 = new Layout();

            ScatterChart scatterChart1 = new ScatterChart();
            ScatterStyle scatterStyle = new ScatterStyle { Val = ScatterStyleValues.Smooth };
            VaryColors varyColors1 = new VaryColors { Val = false };

            // Series i takes its x values from column i * SeriesCellWidth + 3 and its y values
            // from column i * SeriesCellWidth + 2. These are the ARI and Gross columns that
            // GenerateGraphDataSheet writes for block i.
            for (int iName = 0; iName < seriesNames.Count(); iName++)
            {
                var ss = CreateChartSeries(sheetNameForChartData, GetExcelColumnName(iName * SeriesCellWidth + 3), GetExcelColumnName(iName * SeriesCellWidth + 2), (uint)iName, seriesNames[iName]);
                scatterChart1.Append(ss);
            }

            DataLabels dataLabels4 = new DataLabels();
            ShowLegendKey showLegendKey1 = new ShowLegendKey { Val = false };
            ShowValue showValue1 = new ShowValue { Val = false };
            ShowCategoryName showCategoryName1 = new ShowCategoryName { Val = false };
            ShowSeriesName showSeriesName1 = new ShowSeriesName { Val = false };
            ShowPercent showPercent1 = new ShowPercent { Val = false };
            ShowBubbleSize showBubbleSize1 = new ShowBubbleSize { Val = false };

            dataLabels4.Append(showLegendKey1);
            dataLabels4.Append(showValue1);
            dataLabels4.Append(showCategoryName1);
            dataLabels4.Append(showSeriesName1);
            dataLabels4.Append(showPercent1);
            dataLabels4.Append(showBubbleSize1);
            // The two axis ids tie the chart to its axes. Each ValueAxis declares one of them as
            // its own AxisId and the other as its CrossingAxis, so the numbers must stay paired
            // across all these places.
            AxisId axisId1 = new AxisId { Val = (UInt32Value)44217856U };
            AxisId axisId2 = new AxisId { Val = (UInt32Value)44219392U };

            scatterChart1.Append(scatterStyle);
            scatterChart1.Append(varyColors1);
            scatterChart1.Append(dataLabels4);
            scatterChart1.Append(axisId1);
            scatterChart1.Append(axisId2);

            // Bottom axis, carrying ARI, on a base-10 log scale whose maximum is set from
            // ChartMaxAri and with no fixed minimum.
            ValueAxis valueAxis2 = new ValueAxis();
            AxisId axisId3 = new AxisId { Val = (UInt32Value)44217856U };

            Scaling scaling2 = new Scaling();
            LogBase logBase1 = new LogBase { Val = 10D };
            Orientation orientation2 = new Orientation { Val = OrientationValues.MinMax };
            MaxAxisValue maxAxisValue1 = new MaxAxisValue { Val = _reportData.ChartMaxAri };

            scaling2.Append(logBase1);
            scaling2.Append(orientation2);
            scaling2.Append(maxAxisValue1);
            Delete delete1 = new Delete { Val = false };
            AxisPosition axisPosition1 = new AxisPosition { Val = AxisPositionValues.Bottom };
            NumberingFormat numberingFormat1 = new NumberingFormat { FormatCode = "General", SourceLinked = true };
            MajorTickMark majorTickMark1 = new MajorTickMark { Val = TickMarkValues.Outside };
            MinorTickMark minorTickMark1 = new MinorTickMark { Val = TickMarkValues.None };
            TickLabelPosition tickLabelPosition1 = new TickLabelPosition { Val = TickLabelPositionValues.NextTo };
            CrossingAxis crossingAxis1 = new CrossingAxis { Val = (UInt32Value)44219392U };
            Crosses crosses1 = new Crosses { Val = CrossesValues.AutoZero };
            CrossBetween crossBetween1 = new CrossBetween { Val = CrossBetweenValues.MidpointCategory };

            valueAxis2.Append(axisId3);
            valueAxis2.Append(scaling2);
            valueAxis2.Append(delete1);
            valueAxis2.Append(axisPosition1);
            // Gridlines go between the axis position and the number format, which is where the
            // value axis schema places them, so they must not be appended after the number format.
            if (_reportData.AriGridMajor)
            {
                valueAxis2.Append(new MajorGridlines());
            }
            if (_reportData.AriGridMinor)
            {
                valueAxis2.Append(new MinorGridlines());
            }
            valueAxis2.Append(numberingFormat1);
            valueAxis2.Append(majorTickMark1);
            valueAxis2.Append(minorTickMark1);
            valueAxis2.Append(tickLabelPosition1);
            valueAxis2.Append(crossingAxis1);
            valueAxis2.Append(crosses1);
            valueAxis2.Append(crossBetween1);

            // Left axis, carrying loss, pinned to start at 0 and to end at the caller's
            // chartMaxLoss.
            ValueAxis valueAxis1 = new ValueAxis();
            AxisId axisId4 = new AxisId { Val = (UInt32Value)44219392U };

            Scaling scaling1 = new Scaling();
            Orientation orientation1 = new Orientation { Val = OrientationValues.MinMax };
            MaxAxisValue maxAxisValue2 = new MaxAxisValue { Val = chartMaxLoss };
            MinAxisValue minAxisValue1 = new MinAxisValue { Val = 0D };

            scaling1.Append(orientation1);
            scaling1.Append(maxAxisValue2);
            scaling1.Append(minAxisValue1);
            Delete delete2 = new Delete { Val = false };
            AxisPosition axisPosition2 = new AxisPosition { Val = AxisPositionValues.Left };
            MajorGridlines majorGridlines2 = new MajorGridlines();
            MinorGridlines minorGridlines2 = new MinorGridlines();
            NumberingFormat numberingFormat2;
            // Without FormatExcelValues the tick labels use plain thousands separators; with it
            // they get a dollar prefix. For example, 1500000 shows as 1,500,000 or as $1,500,000.
            if (!_reportData.FormatExcelValues)
            {
                numberingFormat2 = new NumberingFormat
                {
                    FormatCode = "#,##0",
                    SourceLinked = false
                };
            }
            else
            {
                numberingFormat2 = new NumberingFormat
                {
                    FormatCode = "\"$\"#,##0",
                    SourceLinked = false
                };
            }
            MajorTickMark majorTickMark2 = new MajorTickMark { Val = TickMarkValues.Outside };
            MinorTickMark minorTickMark2 = new MinorTickMark { Val = TickMarkValues.None };
            TickLabelPosition tickLabelPosition2 = new TickLabelPosition { Val = TickLabelPositionValues.NextTo };
            CrossingAxis crossingAxis2 = new CrossingAxis { Val = (UInt32Value)44217856U };
            Crosses crosses2 = new Crosses { Val = CrossesValues.AutoZero };
            CrossBetween crossBetween2 = new CrossBetween { Val = CrossBetweenValues.MidpointCategory };

            valueAxis1.Append(axisId4);
            valueAxis1.Append(scaling1);
            valueAxis1.Append(delete2);
            valueAxis1.Append(axisPosition2);
            if (_reportData.LossGridMajor)
            {
                valueAxis1.Append(majorGridlines2);
            }
            if (_reportData.LossGridMinor)
            {
                valueAxis1.Append(minorGridlines2);
            }
            valueAxis1.Append(numberingFormat2);
            valueAxis1.Append(majorTickMark2);
            valueAxis1.Append(minorTickMark2);
            valueAxis1.Append(tickLabelPosition2);
            valueAxis1.Append(crossingAxis2);
            valueAxis1.Append(crosses2);
            valueAxis1.Append(crossBetween2);

            plotArea.Append(layout2);
            plotArea.Append(scatterChart1);
            plotArea.Append(valueAxis2);
            plotArea.Append(valueAxis1);

            Legend legend1 = new Legend();
            LegendPosition legendPosition1 = new LegendPosition { Val = LegendPositionValues.Right };
            Layout layout3 = new Layout();
            Overlay overlay2 = new Overlay { Val = false };

            legend1.Append(legendPosition1);
            legend1.Append(layout3);
            legend1.Append(overlay2);
            PlotVisibleOnly plotVisibleOnly1 = new PlotVisibleOnly { Val = true };
            DisplayBlanksAs displayBlanksAs1 = new DisplayBlanksAs { Val = DisplayBlanksAsValues.Gap };
            ShowDataLabelsOverMaximum showDataLabelsOverMaximum1 = new ShowDataLabelsOverMaximum { Val = false };

            chart.Append(title);
            chart.Append(autoTitleDeleted);
            chart.Append(plotArea);
            chart.Append(legend1);
            chart.Append(plotVisibleOnly1);
            chart.Append(displayBlanksAs1);
            chart.Append(showDataLabelsOverMaximum1);

            chartSpace.Append(chart);
            chartSpace.Append(editingLanguage);
            chartSpace.Append(roundedCorners);

            chartPart1.ChartSpace = chartSpace;
            chartPart1.ChartSpace.Save();
        }

        /// <summary>
        /// Builds one scatter series, using index for both Index and Order so series keep the order
        /// they were created in. The sheet name is wrapped in single quotes because names such as
        /// "Graph Data" contain spaces: sheet "Graph Data" with column C gives 'Graph
        /// Data'!$C$2:$C$446.
        /// </summary>
        private static ScatterChartSeries CreateChartSeries(string sheetNameForChartData,
                                                            string xSeriesColumn, string ySeriesColumn, uint index, string seriesLabel)
        {
            ScatterChartSeries scatterChartSeries2 = new ScatterChartSeries();
            Index index1 = new Index { Val = index };
            Order order1 = new Order { Val = index };

            SeriesText seriesText1 = new SeriesText();
            // The series label is stored as literal text in the series title rather than as a cell
            // reference.
            NumericValue numericValue1 = new NumericValue { Text = seriesLabel };

            seriesText1.Append(numericValue1);

            Marker marker1 = new Marker();
            Symbol symbol1 = new Symbol { Val = MarkerStyleValues.Picture };

            marker1.Append(symbol1);

            XValues xValues1 = new XValues();

            NumberReference numberReference1 = new NumberReference();
            // The range starts at row 2 because row 1 holds the block headers that
            // GenerateGraphDataSheet writes.
            Formula formula1 = new Formula { Text = "'" + sheetNameForChartData + "'!$" + xSeriesColumn + "$2:$" + xSeriesColumn + "$446" };

            numberReference1.Append(formula1);

            xValues1.Append(numberReference1);

            YValues yValues1 = new YValues();

            NumberReference numberReference2 = new NumberReference();
            Formula formula2 = new Formula { Text = "'" + sheetNameForChartData + "'!$" + ySeriesColumn + "$2:$" + ySeriesColumn + "$446" };

            numberReference2.Append(formula2);

            yValues1.Append(numberReference2);
            Smooth smooth1 = new Smooth { Val = true };

            scatterChartSeries2.Append(index1);
            scatterChartSeries2.Append(order1);
            scatterChartSeries2.Append(seriesText1);
            scatterChartSeries2.Append(marker1);
            scatterChartSeries2.Append(xValues1);
            scatterChartSeries2.Append(yValues1);
            scatterChartSeries2.Append(smooth1);
            return scatterChartSeries2;
        }


        /// <summary>
        /// Builds the chart title as rich text holding GraphTitle, so the summary and annuals
        /// charts share one title. FontSize is in hundredths of a point, so 1800 gives an 18 point
        /// title.
        /// </summary>
        public ChartText GenerateChartText()
        {
            ChartText chartText1 = new ChartText();

            RichText richText1 = new RichText();

            BodyProperties bodyProperties1 = new BodyProperties();
            ListStyle listStyle1 = new ListStyle();

            Paragraph paragraph1 = new Paragraph();

            ParagraphProperties paragraphProperties1 = new ParagraphProperties();
            DefaultRunProperties defaultRunProperties1 = new DefaultRunProperties();

            paragraphProperties1.Append(defaultRunProperties1);

            Run run1 = new Run();
            RunProperties runProperties1 = new RunProperties
            {
                Language = "en-US",
                FontSize = 1800,
                Baseline = 0
            };
            Text text1 = new Text { Text = _reportData.GraphTitle };

            run1.Append(runProperties1);
            run1.Append(text1);

            paragraph1.Append(paragraphProperties1);
            paragraph1.Append(run1);

            richText1.Append(bodyProperties1);
            richText1.Append(listStyle1);
            richText1.Append(paragraph1);

            chartText1.Append(richText1);
            return chartText1;
        }

        /// <summary>
        /// Lays the lists side by side in blocks of SeriesCellWidth columns under one header row,
        /// with Rank, Gross, ARI and EP in each block's first four columns. Data rows run to the
        /// length of the longest list, and shorter lists leave their cells out. Two lists of 3 and
        /// 5 items give rows 2 to 6, with only the second block filled in rows 5 and 6.
        /// </summary>
        private void GenerateGraphDataSheet(WorksheetPart worksheetPart, IEnumerable<IList<PerilGraphDatum>> graphData)
        {
            Worksheet worksheet = new Worksheet();
            SheetData sheetData = new SheetData();

            //Need a header row first
            uint inx = 1;
            Row row = new Row { RowIndex = inx };

            // i counts the same blocks as j and sets the column offset for each block.
            int i = 0;
            for (int j = 0; j < graphData.Count(); j++)
            {
                row.Append(CreateTextCell(GetExcelColumnName(i * SeriesCellWidth + 1), inx, "Rank"));
                row.Append(CreateTextCell(GetExcelColumnName(i * SeriesCellWidth + 2), inx, "Gross"));
                row.Append(CreateTextCell(GetExcelColumnName(i * SeriesCellWidth + 3), inx, "ARI"));
                row.Append(CreateTextCell(GetExcelColumnName(i * SeriesCellWidth + 4), inx, "EP"));
                i++;
            }
            sheetData.Append(row);

            // Max throws on an empty sequence, so graphData must contain at least one list.
            var maxRows = graphData.Select(list => list.Count()).Max();
            int rowNum = 0;
            while (rowNum < maxRows)
            {
                inx += 1;
                row = new Row { RowIndex = inx };

                i = 0;
                foreach (var thisGraphData in graphData)
                {
                    if (rowNum < thisGraphData.Count())
                    {
                        var item = thisGraphData[rowNum];

                        row.Append(CreateNumberCell(GetExcelColumnName(i * SeriesCellWidth + 1), inx, item.Rank));
                        row.Append(CreateNumberCell(GetExcelColumnName(i * SeriesCellWidth + 2), inx, item.Gross));
                        row.Append(CreateNumberCell(GetExcelColumnName(i * SeriesCellWidth + 3), inx, item.Ari));
                        row.Append(CreateNumberCell(GetExcelColumnName(i * SeriesCellWidth + 4), inx, item.Ep));
                    }
                    i++;
                }

                sheetData.Append(row);
                rowNum++;
            }


            worksheet.Append(sheetData);
            worksheetPart.Worksheet = worksheet;
            worksheetPart.Worksheet.Save();
        }

        /// <summary>
        /// Lays out the summary sheet: widened money columns, the heading block, and then either
        /// the structure table or the standard summary table below the chart gap. It ends with a
        /// Drawing reference, rId2, to the chart part that BuildWorkbook adds. Returns the
        /// heading's last row so the caller can anchor the chart just below it.
        /// </summary>
        private uint GenerateSummarySheet(WorksheetPart worksheetPart)
        {
            Worksheet worksheet = new Worksheet();
            SheetData sheetData = new SheetData();

            Columns columns = new Columns();
            // The standard summary puts money in D and E, so columns 4 to 5 are widened. The
            // structure layout widens 3 to 6 instead, which covers its AAL amounts in C.
            columns.Append(_reportData.PerilType != EnumPeril.Structure ? CreateColumnData(4, 5, 22.5) : CreateColumnData(3, 6, 22.5));
            worksheet.Append(columns);

            uint lastrow = BuildHeading(sheetData, false);

            if (_reportData.PerilType == EnumPeril.Structure)
            {
                BuildStructureAggregateSummaryTable(sheetData, lastrow);
            }
            else
            {
                BuildSummaryTable(sheetData, lastrow);
            }

            Drawing drawing1 = new Drawing { Id = "rId2" };

            // Columns, SheetData and Drawing are appended in that order, which is the order the
            // worksheet schema requires.
            worksheet.Append(sheetData);
            worksheet.Append(drawing1);


            worksheetPart.Worksheet = worksheet;
            worksheetPart.Worksheet.Save();

            return lastrow;
        }

        /// <summary>
        /// Has the same shape as GenerateSummarySheet, but for the AEP &amp; OEP sheet: the heading
        /// title gets a suffix and the Drawing points at rId6.
        /// </summary>
        private uint GenerateAnnualsSheet(WorksheetPart worksheetPart)
        {
            Worksheet worksheet = new Worksheet();
            SheetData sheetData = new SheetData();

            Columns columns = new Columns();
            columns.Append(CreateColumnData(4, 5, 22.5));
            columns.Append(CreateColumnData(9, 10, 22.5));
            worksheet.Append(columns);

            uint lastrow = BuildHeading(sheetData, true);

            if (_reportData.PerilType == EnumPeril.Structure)
            {
                BuildAnnualStructureAggregateSummaryTable(sheetData, lastrow);
            }
            else
            {
                BuildAnnualsTable(sheetData, lastrow);
            }

            Drawing drawing1 = new Drawing { Id = "rId6" };

            worksheet.Append(sheetData);
            worksheet.Append(drawing1);


            worksheetPart.Worksheet = worksheet;
            worksheetPart.Worksheet.Save();
            return lastrow;
        }

        /// <summary>
        /// Writes side-by-side OEP and AEP tables for structure results, starting below the chart
        /// gap. The OEP block starts in column B and the AEP block starts one blank column after
        /// it, so with 4 headers OEP fills B to E and AEP fills G to J.
        /// </summary>
        private void BuildAnnualStructureAggregateSummaryTable(SheetData sheetData, uint lastrow)
        {
            uint rinx = lastrow + 3 + SpaceForGraph;
            Row row = new Row { RowIndex = rinx };
            row.Append(CreateTextCell("B", rinx, "OEP and AEP", SubHeadBoldCellFmt));
            sheetData.Append(row);

            // The currency value goes in D on the row after the title, and rinx then points at
            // that row.
            rinx = AddCurrency(sheetData, rinx, "D");
            // Two increments leave one blank row before the "Selected ARIs" heading.
            rinx++;

            rinx++;
            row = new Row { RowIndex = rinx };
            row.Append(CreateTextCell("B", rinx, "Selected ARIs", SubHeadBoldCellFmt));
            sheetData.Append(row);

            rinx++;
            row = new Row { RowIndex = rinx };
            row.Append(CreateTextCell("B", rinx, "Annual Occurrence (OEP)", SubHeadBoldCellFmt));
            row.Append(CreateTextCell(GetExcelColumnName(2 + _reportData.StructureAriSummaryHeaders.Count + 1), rinx, "Annual Aggregate (AEP)", SubHeadBoldCellFmt));
            sheetData.Append(row);

            rinx++;
            row = new Row { RowIndex = rinx };
            int inx = 2;
            foreach (var header in _reportData.StructureAriSummaryHeaders)
            {
                row.Append(CreateTextCell(GetExcelColumnName(inx), rinx, header, TabHeadCellFmt));
                inx++;
            }
            inx++;
            foreach (var header in _reportData.StructureAriSummaryHeaders)
            {
                row.Append(CreateTextCell(GetExcelColumnName(inx), rinx, header, TabHeadCellFmt));
                inx++;
            }
            sheetData.Append(row);

            // This extra increment leaves one blank row between the column headers and the first
            // data row.
            rinx++;
            for (int i = 0; i < _reportData.StructureOccurenceAriSummaries.Count; i++)
            {
                rinx++;
                row = new Row { RowIndex = rinx };
                inx = 2;
                PutAnnualCols(_reportData.StructureOccurenceAriSummaries[i], inx, row, rinx);
                // The annual list is read at the same index as the occurrence list, so
                // StructureAnnualAriSummaries must have at least as many entries as
                // StructureOccurenceAriSummaries.
                PutAnnualCols(_reportData.StructureAnnualAriSummaries[i], inx + _reportData.StructureAriSummaryHeaders.Count + 1, row, rinx);
                sheetData.Append(row);
            }
        }

        /// <summary>
        /// Chooses formats by position relative to startCol: the first value as an integer, the
        /// second (EP) with no format, and the rest as money or comma numbers depending on
        /// FormatExcelValues. Because positions are relative, the same method can also fill the AEP
        /// block that starts further right.
        /// </summary>
        private void PutAnnualCols(List<decimal> ariSummary, int startCol, Row row, uint rinx)
        {
            int inx = startCol;
            foreach (var item in ariSummary)
            {
                UInt32Value cellFmt;
                if (inx == startCol)
                {
                    cellFmt = NormalIntFmt;
                }
                else if (inx == startCol + 1)   //ep
                {
                    cellFmt = null;
                }
                else
                {
                    cellFmt = _reportData.FormatExcelValues ? NormalDollarFmt : CommaNumberFmt;
                }
                row.Append(CreateNumberCell(GetExcelColumnName(inx), rinx, item, cellFmt));
                inx++;
            }
        }

        /// <summary>
        /// Writes the structure summary: a title, the base currency, one AAL row per SummaryAals
        /// entry with its id in B and its amount in C, and then the selected ARI table.
        /// </summary>
        private void BuildStructureAggregateSummaryTable(SheetData sheetData, uint lastrow)
        {
            uint rinx = lastrow + 3 + SpaceForGraph;
            Row row = new Row { RowIndex = rinx };
            row.Append(CreateTextCell("B", rinx, "Average Annual Losses", SubHeadBoldCellFmt));
            sheetData.Append(row);

            rinx = AddCurrency(sheetData, rinx, "D");

            foreach (AalId item in _reportData.SummaryAals)
            {
                rinx++;
                row = new Row { RowIndex = rinx };
                row.Append(CreateTextCell("B", rinx, item.Id));
                row.Append(_reportData.FormatExcelValues ? CreateNumberCell("C", rinx, item.Aal, NormalDollarFmt) : CreateNumberCell("C", rinx, item.Aal, CommaNumberFmt));
                sheetData.Append(row);
            }

            rinx++;
            MakeStructureAriTable(sheetData, rinx, 2, _reportData.StructureAriSummaries);
        }

        /// <summary>
        /// Writes a "Selected ARIs" title, a header row from StructureAriSummaryHeaders, and one
        /// row per summary list, with a blank row between the headers and the data. rinx is a copy,
        /// so the caller's row index is not advanced.
        /// </summary>
        private void MakeStructureAriTable(SheetData sheetData, uint rinx, int startCol, List<List<decimal>> reportDataStructureAriSummaries)
        {
            rinx++;
            Row row = new Row { RowIndex = rinx };
            row.Append(CreateTextCell("B", rinx, "Selected ARIs", SubHeadBoldCellFmt));
            sheetData.Append(row);

            rinx++;
            row = new Row { RowIndex = rinx };
            int inx = startCol;
            foreach (var header in _reportData.StructureAriSummaryHeaders)
            {
                row.Append(CreateTextCell(GetExcelColumnName(inx), rinx, header, TabHeadCellFmt));
                inx++;
            }
            sheetData.Append(row);

            rinx++;
            foreach (var list in reportDataStructureAriSummaries)
            {
                rinx++;
                row = new Row { RowIndex = rinx };
                inx = startCol;
                foreach (var item in list)
                {
                    UInt32Value cellFmt;
                    // Formats are chosen by absolute column number, 2 for the year and 3 for EP.
                    // These line up with the start column of 2 this method is called with.
                    switch (inx)
                    {
                        case 2: //year
                            cellFmt = NormalIntFmt;
                            break;
                        case 3: //ep
                            cellFmt = null;
                            break;
                        default:
                            cellFmt = _reportData.FormatExcelValues ? NormalDollarFmt : CommaNumberFmt;
                            break;
                    }
                    row.Append(CreateNumberCell(GetExcelColumnName(inx), rinx, item, cellFmt));
                    inx++;
                }
                sheetData.Append(row);
            }
        }

        /// <summary>
        /// Writes the standard summary: the AAL beside its label, the base currency, a blank row,
        /// the ARI/EP/Event Gross/Ground Up header, and one row per SummaryData item. With a
        /// heading ending at row 5, the AAL is on row 30, the currency on 31, the headers on 33 and
        /// the data from 34.
        /// </summary>
        private void BuildSummaryTable(SheetData sheetData, uint lastrow)
        {
            uint rinx = lastrow + 3 + SpaceForGraph;
            Row row = new Row { RowIndex = rinx };
            row.Append(CreateTextCell("B", rinx, "Average Annual Loss:", SubHeadBoldCellFmt));
            row.Append(_reportData.FormatExcelValues ? CreateNumberCell("E", rinx, _reportData.Aal, SubHeadDollarCellFmt) : CreateNumberCell("E", rinx, _reportData.Aal, CommaNumberFmt));
            sheetData.Append(row);

            rinx = AddCurrency(sheetData, rinx, "E");
            rinx += 2;
            row = new Row { RowIndex = rinx };
            row.Append(CreateTextCell("B", rinx, "ARI", TabHeadCellFmt));
            row.Append(CreateTextCell("C", rinx, "EP", TabHeadCellFmt));
            row.Append(CreateTextCell("D", rinx, "Event Gross", TabHeadCellFmt));
            row.Append(CreateTextCell("E", rinx, "Ground Up", TabHeadCellFmt));
            sheetData.Append(row);

            foreach (var item in _reportData.SummaryData)
            {
                rinx++;
                row = new Row { RowIndex = rinx };
                row.Append(CreateNumberCell("B", rinx, item.Ari, NormalIntFmt));
                row.Append(CreateNumberCell("C", rinx, item.Ep));
                if (_reportData.FormatExcelValues)
                {
                    row.Append(CreateNumberCell("D", rinx, item.Gross, NormalDollarFmt));
                    row.Append(CreateNumberCell("E", rinx, item.Groundup, NormalDollarFmt));
                }
                else
                {
                    row.Append(CreateNumberCell("D", rinx, item.Gross, CommaNumberFmt));
                    row.Append(CreateNumberCell("E", rinx, item.Groundup, CommaNumberFmt));
                }
                sheetData.Append(row);
            }
        }

        /// <summary>
        /// Writes "Base Currency:" and the currency text on the row after rinx and returns that new
        /// row index, so callers continue counting from it.
        /// </summary>
        private uint AddCurrency(SheetData sheetData, uint rinx, string cellForCurrency)
        {
            rinx++;
            Row row = new Row { RowIndex = rinx };
            row.Append(CreateTextCell("B", rinx, "Base Currency:", SmallHeadBoldCellFmt));
            row.Append(CreateTextCell(cellForCurrency, rinx, _reportData.BaseCurrency, SmallHeadBoldCellFmt));
            sheetData.Append(row);
            return rinx;
        }

        /// <summary>
        /// Writes AEP in B to E and OEP in G to J on the same rows, leaving F empty, with one
        /// header row covering both tables.
        /// </summary>
        private void BuildAnnualsTable(SheetData sheetData, uint lastrow)
        {
            uint rinx = lastrow + 3 + SpaceForGraph;
            Row row = new Row { RowIndex = rinx };
            row.Append(CreateTextCell("B", rinx, "AEP and OEP", SubHeadBoldCellFmt));
            sheetData.Append(row);

            rinx = AddCurrency(sheetData, rinx, "D");
            rinx += 2;
            row = new Row { RowIndex = rinx };
            row.Append(CreateTextCell("B", rinx, "ARI", TabHeadCellFmt));
            row.Append(CreateTextCell("C", rinx, "AEP", TabHeadCellFmt));
            row.Append(CreateTextCell("D", rinx, "Event Gross", TabHeadCellFmt));
            row.Append(CreateTextCell("E", rinx, "Ground Up", TabHeadCellFmt));
            row.Append(CreateTextCell("G", rinx, "ARI", TabHeadCellFmt));
            row.Append(CreateTextCell("H", rinx, "OEP", TabHeadCellFmt));
            row.Append(CreateTextCell("I", rinx, "Event Gross", TabHeadCellFmt));
            row.Append(CreateTextCell("J", rinx, "Ground Up", TabHeadCellFmt));
            sheetData.Append(row);

            int iEp = 0;
            foreach (var pgd in _reportData.AepSummaryData)
            {
                rinx++;
                row = new Row { RowIndex = rinx };
                row.Append(CreateNumberCell("B", rinx, pgd.Ari, NormalIntFmt));
                row.Append(CreateNumberCell("C", rinx, pgd.Ep));
                if (_reportData.FormatExcelValues)
                {
                    row.Append(CreateNumberCell("D", rinx, pgd.Gross, NormalDollarFmt));
                    row.Append(CreateNumberCell("E", rinx, pgd.Groundup, NormalDollarFmt));
                }
                else
                {
                    row.Append(CreateNumberCell("D", rinx, pgd.Gross, CommaNumberFmt));
                    row.Append(CreateNumberCell("E", rinx, pgd.Groundup, CommaNumberFmt));
                }

                // OEP rows are taken at the same position as the AEP row, so OepSummaryData must
                // have at least as many items as AepSummaryData; any extra OEP items are not
                // written.
                var oepdatum = _reportData.OepSummaryData[iEp];
                row.Append(CreateNumberCell("G", rinx, oepdatum.Ari, NormalIntFmt));
                row.Append(CreateNumberCell("H", rinx, oepdatum.Ep));
                if (_reportData.FormatExcelValues)
                {
                    row.Append(CreateNumberCell("I", rinx, oepdatum.Gross, NormalDollarFmt));
                    row.Append(CreateNumberCell("J", rinx, oepdatum.Groundup, NormalDollarFmt));
                }
                else
                {
                    row.Append(CreateNumberCell("I", rinx, oepdatum.Gross, CommaNumberFmt));
                    row.Append(CreateNumberCell("J", rinx, oepdatum.Groundup, CommaNumberFmt));
                }
                iEp++;

                sheetData.Append(row);
            }

        }

        /// <summary>
        /// Writes the heading block from row 1 and returns the last row it used. Rows 1 to 3 hold
        /// the title, the simulation years, and either the input scaling (single result) or
        /// "Aggregate of:". A single result then adds one row per note. An aggregate adds a column
        /// header row and one row per aggregated result. A single result with two notes ends at row
        /// 5.
        /// </summary>
        private uint BuildHeading(SheetData sheetData, bool isAnnuals)
        {
            //Title row
            uint rinx = 1;
            Row row = new Row { RowIndex = rinx, Height = 21, DyDescent = 0.35 };
            string title = _reportData.Title;
            if (isAnnuals)
            {
                // The annuals sheet reuses this heading, with " AEP & OEP" added after five
                // spaces.
                title += "     AEP & OEP";
            }

            row.Append(CreateTextCell("A", rinx, title, TitleHeadCellFmt));
            // StyleFillRowToEnd styles the cells through column 10. On each row it is called from
            // the first column not already written, so the heading style runs unbroken to column
            // 10.
            StyleFillRowToEnd(rinx, row, 2, 10, NormalHeadCellFmt);
            sheetData.Append(row);

            rinx = 2;
            row = new Row { RowIndex = rinx };
            row.Append(CreateTextCell("A", rinx, "Simulation Years:", NormalHeadCellFmt));
            row.Append(CreateEmptyCell("B", rinx, NormalHeadCellFmt));
            row.Append(CreateNumberCell("C", rinx, _reportData.SimulationYears, ThousandsHeadCellFmt));
            row.Append(CreateEmptyCell("D", rinx, NormalHeadCellFmt));

            StyleFillRowToEnd(rinx, row, 5, 10, NormalHeadCellFmt);
            sheetData.Append(row);

            rinx = 3;
            row = new Row { RowIndex = rinx };
            if (!_reportData.IsAggregate)
            {
                row.Append(CreateTextCell("A", rinx, "Input Scaling:", NormalHeadCellFmt));
                row.Append(CreateEmptyCell("B", rinx, NormalHeadCellFmt));
                // Scaling is held as a percentage string and is converted to a number for a
                // percent-formatted cell.
                row.Append(CreateNumberCell("C", rinx, PercentageStringToDecimal(_reportData.Scaling), PercentHeadCellFmt));
                // When mode text is present it goes in E, with D styled blank, so the fill starts
                // at column 6 instead of 4.
                if (!string.IsNullOrEmpty(_reportData.ModeText))
                {
                    row.Append(CreateEmptyCell("D", rinx, NormalHeadCellFmt));
                    row.Append(CreateTextCell("E", rinx, _reportData.ModeText, NormalHeadCellFmt));
                    StyleFillRowToEnd(rinx, row, 6, 10, NormalHeadCellFmt);
                }
                else
                {
                    StyleFillRowToEnd(rinx, row, 4, 10, NormalHeadCellFmt);
                }
            }
            else
            {
                row.Append(CreateTextCell("A", rinx, "Aggregate of:", NormalHeadCellFmt));
                StyleFillRowToEnd(rinx, row, 2, 10, NormalHeadCellFmt);
            }

            sheetData.Append(row);
            if (!_reportData.IsAggregate)
            {
                // Notes are split on carriage returns only, giving one row per piece, so an empty
                // Notes string still yields one empty note row.
                string[] notes = _reportData.Notes.Split('\r');
                foreach (var note in notes)
                {
                    rinx++;

                    row = new Row { RowIndex = rinx };
                    row.Append(CreateTextCell("A", rinx, note, SmallHeadCellFmt));
                    StyleFillRowToEnd(rinx, row, 2, 10, SmallHeadCellFmt);
                    sheetData.Append(row);
                }
            }
            else
            {
                rinx++;
                row = new Row { RowIndex = rinx };
                row.Append(CreateEmptyCell("A", rinx, SmallHeadCellFmt));
                row.Append(CreateTextCell("B", rinx, "Result", SmallHeadCellFmt));
                row.Append(CreateTextCell("C", rinx, "Model", SmallHeadCellFmt));
                row.Append(CreateTextCell("D", rinx, "for Portfolio", SmallHeadCellFmt));
                // Structure aggregates have no Weight column, so the fill starts one column
                // earlier.
                if (_reportData.PerilType != EnumPeril.Structure)
                {
                    row.Append(CreateTextCell("E", rinx, "Weight", SmallHeadCellFmt));
                    StyleFillRowToEnd(rinx, row, 6, 10, SmallHeadCellFmt);
                }
                else
                {
                    StyleFillRowToEnd(rinx, row, 5, 10, SmallHeadCellFmt);
                }
                sheetData.Append(row);

                foreach (var item in _reportData.AggregateInfo)
                {
                    rinx++;

                    row = new Row { RowIndex = rinx };
                    row.Append(CreateEmptyCell("A", rinx, SmallHeadCellFmt));
                    row.Append(CreateTextCell("B", rinx, item.ResultName, SmallHeadCellFmt));
                    row.Append(CreateTextCell("C", rinx, PerilHelper.GetPerilModelName(item.ResultType, item.CountryCode), SmallHeadCellFmt));
                    row.Append(CreateTextCell("D", rinx, item.PortfolioName, SmallHeadCellFmt));
                    if (_reportData.PerilType != EnumPeril.Structure)
                    {
                        row.Append(CreateNumberCell("E", rinx, item.Weight, SmallHeadCellFmt));
                        StyleFillRowToEnd(rinx, row, 6, 10, SmallHeadCellFmt);
                    }
                    else
                    {
                        StyleFillRowToEnd(rinx, row, 5, 10, SmallHeadCellFmt);
                    }
                    sheetData.Append(row);
                }
            }
            // rinx is the last row written. Callers add margins and SpaceForGraph to it to place
            // the chart and the tables.
            return rinx;
        }
    }
}
