/*
 * Builds SpreadsheetML workbooks from data tables and holds the state and helpers shared by
 * derived export classes, since the only constructor is protected. The constructor stores the file
 * path, export package and options and opens a database accessor. GenerateWorkbookStylesContent
 * then builds the stylesheet and keeps the resulting cell-format indices in fields that the cell
 * builders take as style ids. Rows are either appended to a SheetData tree or streamed through an
 * OpenXmlWriter, and both paths read and advance the shared GenerateRowsInx cursor, so headers and
 * data must be emitted in sheet order. Progress and Status forward changes to an optional
 * reporter, and the error handlers fill an ExportCompleteOutput and remove the partial file.
 */
using System.Collections.Generic;
using System.Data;
using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using NLog;
using Risk.Platform.DbAccess.Accessors;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Export
{
    public class ExportExcelBase
    {
        protected MultiExportOptions Options;
        private int _progress = 0;
        public IProgressReporter ProgressReporter { get; set; }
        protected bool IsSingletonJob;
        protected CancellationToken CancelToken;
        protected Accessor DbAccessor;

        /// <summary>
        /// Setting Progress stores the value and pushes it to ProgressReporter when one is
        /// attached; with no reporter the value is only kept locally.
        /// </summary>
        public int Progress
        {
            get
            {
                return _progress;
            }
            protected set
            {
                _progress = value;
                if (ProgressReporter != null)
                {
                    ProgressReporter.ReportProgress(_progress);
                }
            }
        }
        protected UInt32Value TitleHeadCellFmt;
        protected UInt32Value NormalHeadCellFmt;
        protected UInt32Value ThousandsHeadCellFmt;
        protected UInt32Value SmallHeadCellFmt;
        protected UInt32Value PercentHeadCellFmt;
        protected UInt32Value SubHeadBoldCellFmt;
        protected UInt32Value SmallHeadBoldCellFmt;
        protected UInt32Value SubHeadDollarCellFmt;
        protected UInt32Value TabHeadCellFmt;
        /// <summary>
        /// These four format ids are set only by GenerateWorkbookStylesContent, so it must run
        /// before any cell uses them; until then they are null and a cell built with them gets no
        /// StyleIndex.
        /// </summary>
        protected UInt32Value NormalDollarFmt;
        protected UInt32Value CommaNumberFmt;
        protected UInt32Value NormalIntFmt;
        protected UInt32Value NormalPercentFmt;
        protected const int SeriesCellWidth = 5;
        protected const int LargeExportChunkSize = 20000;
        protected ExportPackageBase ExportData;
        protected String FilePath;
        /// <summary>
        /// Next row number to write. Every header and data row method uses it as the RowIndex and
        /// cell reference row, then increments it. Nothing here resets it, so a caller starting a
        /// new sheet must set it first.
        /// </summary>
        protected UInt32 GenerateRowsInx;

        /// <summary>
        /// Same pattern as Progress: the value is stored, then reported only if a reporter is set.
        /// </summary>
        public string Status
        {
            get
            {
                return _status;
            }
            protected set
            {
                _status = value;
                if (ProgressReporter != null)
                {
                    ProgressReporter.ReportStatus(_status);
                }
            }
        }

        private static readonly Logger Logger = LogManager.GetLogger("ExportExcel");
        private String _status;

        protected ExportExcelBase(ConduitService conduit, String filePath, ExportPackageBase exportData, MultiExportOptions options, CancellationToken cancelToken, Boolean isSingletonJob)
        {
            // SetupAccess runs first and creates a new Accessor on the given conduit.
            SetupAccess(conduit, options, cancelToken);

            ExportData = exportData;
            FilePath = filePath;
            IsSingletonJob = isSingletonJob;
        }

        /// <summary>
        /// Returns a result with ExportListEmpty status for an export where nothing was selected,
        /// carrying the singleton flag so the caller's bundle handling still sees it.
        /// </summary>
        protected ExportCompleteOutput EmptyExportErrorExport()
        {
            return new ExportCompleteOutput
            {
                Status = EnumExportStatus.ExportListEmpty,
                ErrorInfo = "Nothing was selected to export. Select at least one option when exporting to excel.",
                IsSingletonBundle = IsSingletonJob
            };
        }

        protected void SetupAccess(ConduitService conduit, MultiExportOptions options, CancellationToken cancelToken)
        {
            DbAccessor = new Accessor(conduit);
            Options = options;
            CancelToken = cancelToken;
        }

        /// <summary>
        /// True only when summary, AAL table and event list are all excluded, meaning there is
        /// nothing to export.
        /// </summary>
        protected Boolean IsOptionsEmpty()
        {
            return !Options.IncludeSummary && !Options.IncludeAalTable && !Options.IncludeEventList;
        }

        /// <summary>
        /// Turns an exception into a failed result. Cancellation gets its own status and is not
        /// logged; anything else is logged and reported as UnknownException with the exception
        /// message.
        /// </summary>
        protected void HandleGeneralError(ExportCompleteOutput ret, Exception ex)
        {
            if (ex is OperationCanceledException)
            {
                ret.ErrorInfo = "Export to Excel Cancelled.";
                ret.Status = EnumExportStatus.ExportCancelled;
            }
            else
            {
                Logger.ErrorException("Export to Excel General Error", ex);
                ret.ErrorInfo = "Export to Excel General Error : " + ex.Message;
                ret.Status = EnumExportStatus.UnknownException;
            }

            // The partial output is removed so a failed or cancelled export leaves no half-written
            // workbook. A failing delete is only logged, so the result keeps the original error
            // rather than the delete error.
            if (FilePath != null)
            {
                try
                {
                    File.Delete(FilePath);
                }
                catch (Exception iex)
                {
                    Logger.ErrorException("Could not delete the incomplete file or file that gave an error: " + FilePath, iex);
                }
            }
        }

        /// <summary>
        /// Every DbException is logged and mapped to PortfolioTableCorrupt, with its message
        /// appended to the error text, and the output file is removed when a path is set.
        /// </summary>
        protected void HandleDatabaseError(ExportCompleteOutput ret, DbException e)
        {
            Logger.ErrorException("Export to Excel Database Error", e);
            ret.ErrorInfo = "Export to Excel Database Error : " + e.Message;
            if (FilePath != null) File.Delete(FilePath);
            ret.Status = EnumExportStatus.PortfolioTableCorrupt;
        }

        /// <summary>
        /// Builds the complete stylesheet for the workbook, then appends the four shared cell
        /// formats. The children are appended in the order the SpreadsheetML schema requires
        /// (number formats, fonts, fills, borders, style formats, cell formats, cell styles,
        /// differential formats, table styles); another order produces a file that spreadsheet
        /// applications reject.
        /// </summary>
        protected void GenerateWorkbookStylesContent(WorkbookStylesPart workbookStylesPart)
        {
            var stylesheet = new Stylesheet();

            // The currency symbol comes from the locale tied to the export's base currency, so the
            // accounting format shows that currency rather than the machine's.
            var dollarSign = CultureInfo.CreateSpecificCulture(Currency.Lookup[ExportData.BaseCurrency].Locale).NumberFormat.CurrencySymbol;

            // Declare a NumberingFormats element and return a reference.
            var numberingFormats = new NumberingFormats { Count = 1 };
            // Create and add a custom NumberingFormat element
            // to the NumberingFormats instance. The NumberingFormat
            // includes the NumberingFormatId property,
            // which has a value of 164 or greater for a custom format.
            var accountingTwoDecimals = new NumberingFormat
            {
                NumberFormatId = 164,
                FormatCode = "_-\"" + dollarSign + "\"* #,##0_-;\\-\"" + dollarSign + "\"* #,##0_-;_-\"" + dollarSign + "\"* \"-\"_-;_-@_-" };
            // The format has four sections: positive, negative, zero and text, and zero values
            // show as a dash.
            numberingFormats.Append(accountingTwoDecimals);
            stylesheet.Append(numberingFormats);


            // Create the single Font for this Stylesheet.
            var font = new Font();
            var fontSize = new FontSize {Val = 11};
            // Theme colour 1 is the theme's default text colour, giving the single default font at
            // index 0.
            var color = new Color {Theme = (UInt32Value) 1U};
            var fontName = new FontName {Val = "Calibri"};
            var fontFamilyNumbering = new FontFamilyNumbering {Val = 2};
            var fontScheme = new FontScheme {Val = FontSchemeValues.Minor};

            font.Append(fontSize);
            font.Append(color);
            font.Append(fontName);
            font.Append(fontFamilyNumbering);
            font.Append(fontScheme);

            // Add the font to the Stylesheet
            var fonts = new Fonts {Count = 1, KnownFonts = true};
            fonts.Append(font);
            stylesheet.Append(fonts);

            // Fill 0 (none) and fill 1 (gray125) are the two reserved default fills that
            // spreadsheet applications expect at the start of the list. CreateFill therefore
            // returns indices starting at 2.
            var fills = new Fills {Count = 2};
            var fill = new Fill();
            var patternFill = new PatternFill { PatternType = PatternValues.None };
            fill.Append(patternFill);
            var fill1 = new Fill();
            var patternFill1 = new PatternFill { PatternType = PatternValues.Gray125 };
            fill1.Append(patternFill1);
            fills.Append(fill);
            fills.Append(fill1);

            var borders = new Borders { Count = 1 };

            var border = new Border();
            var leftBorder = new LeftBorder();
            var rightBorder = new RightBorder();
            var topBorder = new TopBorder();
            var bottomBorder = new BottomBorder();
            var diagonalBorder = new DiagonalBorder();
            border.Append(leftBorder);
            border.Append(rightBorder);
            border.Append(topBorder);
            border.Append(bottomBorder);
            border.Append(diagonalBorder);

            borders.Append(border);

            var cellStyleFormats = new CellStyleFormats { Count = 1 };
            var cellFormat = new CellFormat
            {
                NumberFormatId = 0,
                FontId = 0,
                FillId = 0,
                BorderId = 0
            };
            cellStyleFormats.Append(cellFormat);

            // CellFormats starts with one default entry at index 0. Each CreateCellFormat call
            // below returns the current Count and then increments it, so the formats receive
            // indices 1, 2, 3 and 4.
            var cellFormats = new CellFormats { Count = 1 };
            var cellFormat1 = new CellFormat
            {
                NumberFormatId = 0,
                FontId = 0,
                FillId = 0,
                BorderId = 0,
                FormatId = 0
            };
            cellFormats.Append(cellFormat1);

            var cellStyles = new CellStyles { Count = 1 };
            var cellStyle = new CellStyle
            {
                Name = "Normal",
                FormatId = 0U,
                BuiltinId = 0U
            };
            cellStyles.Append(cellStyle);

            var differentialFormats = new DifferentialFormats { Count = 0 };

            var tableStyles = new TableStyles
            {
                Count = 0U,
                DefaultTableStyle = "TableStyleMedium2",
                DefaultPivotStyle = "PivotStyleLight16"
            };
            stylesheet.Append(fills);
            stylesheet.Append(borders);
            stylesheet.Append(cellStyleFormats);
            stylesheet.Append(cellFormats);
            stylesheet.Append(cellStyles);
            stylesheet.Append(differentialFormats);
            stylesheet.Append(tableStyles);

            // Custom id 164 is the accounting format defined above. Built-in ids 3, 1 and 9 are
            // the standard #,##0, 0 and 0% formats. With the initial Count of 1,
            // NormalDollarFmt=1, CommaNumberFmt=2, NormalIntFmt=3 and NormalPercentFmt=4.
            NormalDollarFmt = CreateCellFormat(stylesheet, 0, 0, accountingTwoDecimals.NumberFormatId);
            CommaNumberFmt = CreateCellFormat(stylesheet, 0, 0, 3);
            NormalIntFmt = CreateCellFormat(stylesheet, 0, 0, 1);
            NormalPercentFmt = CreateCellFormat(stylesheet, 0, 0, 9);

            workbookStylesPart.Stylesheet = stylesheet;
        }

        /// <summary>
        /// Appends a font built from the optional name and size, optional bold and an RGB colour,
        /// and returns its index in Fonts. This relies on Fonts.Count matching the number of fonts
        /// already present: with the single default font, the first call returns 1.
        /// </summary>
        private UInt32Value CreateFont(Stylesheet styleSheet, string fontName, double? fontSize, bool isBold, System.Drawing.Color foreColor)
        {
            var font = new Font();
            if (!string.IsNullOrEmpty(fontName))
            {
                var name = new FontName { Val = fontName };
                font.Append(name);
            }

            if (fontSize.HasValue)
            {
                var fsize = new FontSize { Val = fontSize.Value };
                font.Append(fsize);
            }

            if (isBold)
            {
                var bold = new Bold();
                font.Append(bold);
            }

            // The colour is rebuilt with FromArgb so that ColorTranslator.ToHtml produces a
            // #RRGGBB hex string rather than a colour name. Removing the '#' leaves the six hex
            // digits, for example (0,128,0) gives 008000.
            var color = new Color
            {
                Rgb = new HexBinaryValue
                {
                    Value = System.Drawing.ColorTranslator.ToHtml(System.Drawing.Color.FromArgb(foreColor.A, foreColor.R, foreColor.G, foreColor.B)).Replace("#", "")
                }
            };
            font.Append(color);

            styleSheet.Fonts.Append(font);
            var result = styleSheet.Fonts.Count;  // out variable to be set to the font index within the Fonts collection.

            ++styleSheet.Fonts.Count;

            return result;
        }

        /// <summary>
        /// Appends a solid fill in the given colour and returns its index, using the same
        /// Count-before-increment rule as CreateFont. The hex conversion matches CreateFont.
        /// </summary>
        private UInt32Value CreateFill(Stylesheet styleSheet, System.Drawing.Color fillColor)
        {
            var fill = new Fill(new PatternFill(new ForegroundColor
            {                Rgb = new HexBinaryValue() {
                                Value = System.Drawing.ColorTranslator.ToHtml(System.Drawing.Color.FromArgb(fillColor.A, fillColor.R, fillColor.G, fillColor.B)).Replace("#", "")
                            }
            }) { PatternType = PatternValues.Solid });
            styleSheet.Fills.Append(fill);
            var result = styleSheet.Fills.Count;  // out variable to be set to the fill index within the Fills collection.

            ++styleSheet.Fills.Count;
            return result;
        }

        /// <summary>
        /// Appends a cell format referencing the given font, fill and number format, leaving any
        /// null argument unset. ApplyNumberFormat is set so the number format actually takes
        /// effect. The returned index is the value to put in a cell's StyleIndex.
        /// </summary>
        private UInt32Value CreateCellFormat(Stylesheet styleSheet, UInt32Value fontIndex, UInt32Value fillIndex, UInt32Value numberFormatId)
        {
            var cellFormat = new CellFormat();
            if (fontIndex != null) cellFormat.FontId = fontIndex;
            if (fillIndex != null) cellFormat.FillId = fillIndex;
            if (numberFormatId != null)
            {
                cellFormat.NumberFormatId = numberFormatId;
                cellFormat.ApplyNumberFormat = BooleanValue.FromBoolean(true);
            }
            styleSheet.CellFormats.Append(cellFormat);
            var result = styleSheet.CellFormats.Count;  // out function variable to be the index of the cellformat to return

            ++styleSheet.CellFormats.Count;
            return result;
        }

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26. For 28: modulo=27%26=1
        /// gives 'B', dividend=(28-1)/26=1; then modulo=0 gives 'A', producing "AB". For 26:
        /// modulo=25 gives 'Z', dividend=(26-25)/26=0, producing "Z". Zero or negative input
        /// returns an empty string.
        /// </summary>
        protected static string GetExcelColumnName(int columnNumber)
        {
            int dividend = columnNumber;
            string columnName = string.Empty;

            while (dividend > 0)
            {
                int modulo = (dividend - 1) % 26;
                columnName = Convert.ToChar(65 + modulo).ToString() + columnName;
                dividend = (dividend - modulo) / 26;
            }
            return columnName;
        }

        /// <summary>
        /// Defines a column range from Min to Max (1-based, inclusive) with a fixed width.
        /// CustomWidth is set so the width is applied instead of the default.
        /// </summary>
        protected static Column CreateColumnData(uint startColumnIndex, uint endColumnIndex, double columnWidth)
        {
            var column = new Column
            {
                Min = startColumnIndex,
                Max = endColumnIndex,
                Width = columnWidth,
                CustomWidth = true
            };

            return column;
        }

        /// <summary>
        /// Appends styled empty cells to row rinx for columns rowStartCol up to but excluding
        /// rowFinishCol. For example, 2 and 5 fill B, C and D, and equal bounds add nothing.
        /// </summary>
        protected static void StyleFillRowToEnd(UInt32 rinx, Row row, int rowStartCol, int rowFinishCol, UInt32Value styleId)
        {
            for (int i = rowStartCol; i < rowFinishCol; i++)
            {
                row.Append(CreateEmptyCell(GetExcelColumnName(i), rinx, styleId));
            }
        }

        /// <summary>
        /// Drops the last character, assumed to be '%', and divides by 100, so "12.5%" becomes
        /// 0.125. Parsing uses the current culture, and an empty string throws because the
        /// substring length would be -1.
        /// </summary>
        public static decimal PercentageStringToDecimal(string value)
        {
            return decimal.Parse(value.Substring(0, value.Length - 1)) / 100;
        }

        /// <summary>
        /// A cell marked as inline string but with no content; it exists only to carry a style.
        /// </summary>
        protected static Cell CreateEmptyCell(string columnLetter, UInt32 rowNumber, UInt32Value cellFormat)
        {
            var cell = new Cell { DataType = CellValues.InlineString, CellReference = columnLetter + rowNumber, StyleIndex = cellFormat };
            return cell;
        }

        /// <summary>
        /// Text is stored inline in the cell rather than in a shared string table, so no
        /// SharedStringTablePart is needed. StyleIndex is set only when a format is given.
        /// </summary>
        protected static Cell CreateTextCell(string columnLetter, UInt32 rowNumber, string text,
            UInt32Value cellFormat = null)
        {
            var cell = new Cell { DataType = CellValues.InlineString, CellReference = columnLetter + rowNumber };
            if (cellFormat != null) cell.StyleIndex = cellFormat;
            var inlineString = new InlineString();
            var t = new Text { Text = text };

            inlineString.Append(t);
            cell.Append(inlineString);

            return cell;
        }

        /// <summary>
        /// No DataType is set, so the value is read as a number. A DateTime is written as its OLE
        /// Automation serial, which shows as a date only with a date number format. Other values
        /// are written with the invariant culture, so decimals always use '.', as the XML requires.
        /// </summary>
        protected static Cell CreateNumberCell(string header, UInt32 index, Object number,
            UInt32Value cellFormat = null)
        {
            var cell = new Cell { CellReference = header + index };
            if (cellFormat != null) cell.StyleIndex = cellFormat;
            var cellValue = new CellValue { Text = number is DateTime date ? date.ToOADate().ToString(CultureInfo.InvariantCulture) : Convert.ToString(number, CultureInfo.InvariantCulture) };
            cell.Append(cellValue);
            return cell;
        }

        /// <summary>
        /// The int overload writes the value directly. It is chosen over the object overload
        /// whenever the static type is int.
        /// </summary>
        protected static Cell CreateNumberCell(string header, UInt32 index, int number,
            UInt32Value cellFormat = null)
        {
            var cell = new Cell { CellReference = header + index };
            if (cellFormat != null) cell.StyleIndex = cellFormat;
            var cellValue = new CellValue { Text = number.ToString() };
            cell.Append(cellValue);
            return cell;
        }

        protected static Cell CreateNumberCell(string header, UInt32 index, decimal number,
            UInt32Value cellFormat = null)
        {
            var cell = new Cell { CellReference = header + index };
            if (cellFormat != null) cell.StyleIndex = cellFormat;
            var cellValue = new CellValue { Text = number.ToString(CultureInfo.InvariantCulture) };
            cell.Append(cellValue);

            return cell;
        }

        /// <summary>
        /// The string is written untouched into the value, so the caller must supply an
        /// invariant-format number.
        /// </summary>
        protected static Cell CreateNumberCell(string header, UInt32 index, string numberAsString,
            UInt32Value cellFormat = null)
        {
            var cell = new Cell { CellReference = header + index };

            if (cellFormat != null) cell.StyleIndex = cellFormat;
            var cellValue = new CellValue { Text = numberAsString };
            cell.Append(cellValue);
            return cell;
        }

        /// <summary>
        /// Appends one Row per DataTable row, starting at GenerateRowsInx and advancing it once per
        /// row. Cell columns start at A. String values become inline text cells and all other
        /// values, including DBNull, go through the object number overload. Returns true when the
        /// table has no rows, meaning nothing was added.
        /// </summary>
        protected bool GenerateRowsFromDataTable(SheetData sheetData, DataTable dtbLoss)
        {
            var row = new Row { RowIndex = GenerateRowsInx };

            foreach (DataRow item in dtbLoss.Rows)
            {
                int col = 1;
                for (int i = 0; i < dtbLoss.Columns.Count; i++)
                {
                    Object value = item[i];
                    if (value is string)
                    {
                        row.Append(CreateTextCell(GetExcelColumnName(col), GenerateRowsInx, value.ToString()));
                    }
                    else
                    { row.Append(CreateNumberCell(GetExcelColumnName(col), GenerateRowsInx, value)); }

                    col++;
                }

                // The appended row is replaced by a fresh Row for the next index, so each DataRow
                // gets its own element.
                sheetData.Append(row);
                GenerateRowsInx++;
                row = new Row { RowIndex = GenerateRowsInx };
            }

            return (dtbLoss.Rows.Count == 0);
        }

        /// <summary>
        /// Streaming version of GenerateRowsFromDataTable. Each row is written as a start tag, its
        /// cells and an end tag directly to the writer, so the whole sheet is never held in memory.
        /// The row-cursor and empty-table return rules are the same.
        /// </summary>
        protected bool WriteRowsFromDataTable(OpenXmlWriter writer, DataTable dataTable)
        {
            var row = new Row { RowIndex = GenerateRowsInx };
            new Crypt();

            foreach (DataRow item in dataTable.Rows)
            {
                // WriteStartElement emits the row's opening tag with its RowIndex attribute, and
                // the cells written next become its children until WriteEndElement closes it.
                writer.WriteStartElement(row);
                var col = 1;

                for (int icol = 0; icol < dataTable.Columns.Count; icol++)
                {
                    var value = item[icol];
                    if (value is string)
                    {
                        writer.WriteElement(CreateTextCell(GetExcelColumnName(col), GenerateRowsInx, value.ToString()));
                    }
                    else { writer.WriteElement(CreateNumberCell(GetExcelColumnName(col), GenerateRowsInx, value)); }

                    col++;
                }

                writer.WriteEndElement();
                GenerateRowsInx++;
                row = new Row { RowIndex = GenerateRowsInx };
            }

            return (dataTable.Rows.Count == 0);
        }
        /// <summary>
        /// Writes the given names as text cells across one row from column A at the current cursor,
        /// then advances the cursor by one.
        /// </summary>
        protected void GenerateHeadersRow(SheetData sheetData, IEnumerable<string> columnNames)
        {
            var row = new Row { RowIndex = GenerateRowsInx };

            var col = 1;
            foreach (var item in columnNames)
            {
                row.Append(CreateTextCell(GetExcelColumnName(col), GenerateRowsInx, item));
                col++;
            }

            sheetData.Append(row);
            GenerateRowsInx++;
        }

        /// <summary>
        /// Same as the previous overload, using the DataTable's column names in column order.
        /// </summary>
        protected void GenerateHeadersRow(SheetData sheetData, DataTable dataTable)
        {
            var row = new Row { RowIndex = GenerateRowsInx };
            var col = 1;

            foreach (var item in dataTable.Columns.Cast<DataColumn>().Select(x => x.ColumnName))
            {
                row.Append(CreateTextCell(GetExcelColumnName(col), GenerateRowsInx, item));
                col++;
            }

            sheetData.Append(row);
            GenerateRowsInx++;
        }

        /// <summary>
        /// Streaming form of the DataTable header row. It must be written inside an open SheetData
        /// element before the data rows so that the row indices stay in order.
        /// </summary>
        protected void WriteHeadersRow(OpenXmlWriter writer, DataTable dataTable)
        {
            var row = new Row { RowIndex = GenerateRowsInx };
            writer.WriteStartElement(row);
            var col = 1;

            foreach (var item in dataTable.Columns.Cast<DataColumn>().Select(x => x.ColumnName))
            {
                writer.WriteElement(CreateTextCell(GetExcelColumnName(col), GenerateRowsInx, item));
                col++;
            }

            writer.WriteEndElement();
            GenerateRowsInx++;
        }
    }
}
