using Risk.Platform.EFModel;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Export
{
    /// <summary>
    /// Export status for a particular result
    /// </summary>
    public enum EnumExportStatus
    {
        /// <summary>
        /// Results were exported successfully
        /// </summary>
        Success = 1,
        /// <summary>
        /// Export has yet to happen
        /// </summary>
        NotExported = 0, 
        /// <summary>
        /// Export was interrupted
        /// </summary>
        ExportIncomplete = -1,
        /// <summary>
        /// Operation to delete the rows in layer failed to complete
        /// </summary>
        PortfolioTableCorrupt = -2,
        /// <summary>
        /// Something unexpected
        /// </summary>
        UnknownException = -3,
        /// <summary>
        /// Something canceled
        /// </summary>
        ExportCancelled = -4,
        /// <summary>
        /// An operation was attempted to export zero portfolios
        /// </summary>
        ExportListEmpty = -5
    }

    /// <summary>
    /// Class for exporting one file to a csv, accumulating the status, number of records, and file location
    /// </summary>
    public class ExportCompleteOutput
    {
        /// <summary>
        /// Only the Exporter's exception handlers fill this, so it stays null after a successful
        /// export. Status starts as NotExported (0) until set, and Exporter treats any negative
        /// Status as a failure and deletes the partly written file.
        /// </summary>
        public string ErrorInfo { get; set; }

        /// <summary>
        /// Status if success or how the export failed
        /// </summary>
        public EnumExportStatus Status { get; set; }

        /// <summary>
        /// A (usually single sentence) description of the export, to be appended to the status (e.g. "your file is here )
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// The absolute path and name of the file 
        /// (for file export only)
        /// Note that this does not contain csv as the extension may have another jobname or 
        /// set name after it, thereby matching the 
        /// name given by the user  
        /// </summary>
        public string ExportFilePath { get; set; }
        /// <summary>
        /// The number of rows exported into the file
        /// </summary>
        public int NumRowsExported { get; set; }

        /// <summary>
        /// When true at the end of  reporting the number of files exported, 
        /// if only one file was exported the export completion message dialog is a pop up window
        /// instead of a message windowthat fades
        /// to be set to true and also reset to false by the delegate caller only
        /// </summary>
        public bool IsSingletonBundle { get; set; }

        /// <summary>
        /// Additional (typed as string) information to be reported about the export, for example an UPDATE statement for the fit
        /// to be accessed by the delegate caller 
        /// (null constructor and for other exports)
        /// </summary>
        public string ExtraInfo { get; set; }

        /// <summary>
        /// The kind of export
        /// </summary>
        public EnumExportType ExportType { get; set; }
    }

    /// <summary>
    /// Settings for a bundle of result exports. TargetAalResolution and AggregateBreakdownType have
    /// the same types as the targetResolution and breakdownMethod arguments of
    /// Exporter.ExportAggregateAal, and LossFilter has the type the result file exports take.
    /// </summary>
    public class MultiExportOptions
    {
        public bool IncludeSummary { get; set; }
        public bool IncludeEventList { get; set; }
        public bool IncludeAalTable {get; set; }
        public bool IncludeAnnuals { get; set; }
        public LossFilterParams LossFilter { get; set; }
        public EnumResolution TargetAalResolution { get; set; }
        public EnumResultPackBreakdown AggregateBreakdownType { get; set; }
    }
}
