namespace Risk.Platform.DbAccess.Export
{
    /// <summary>
    /// Values are explicit and not in declaration order, so a new error needs an unused negative
    /// number. No member is 0, so a default-initialised status matches none of them.
    /// </summary>
    public enum EnumExportStatus {
       // ST18-74 all errors are negative numbers
        /// <summary>
        /// No error, export Ok
        /// </summary>
        Success = 1,
        /// <summary>
        /// Export has been cancelled by the user
        /// </summary>
        ExportCancelled = -1,

        /// <summary>
        /// An operation was attempted to export zero portfolios
        /// </summary>
        ExportListEmpty = -2,
        /// <summary>
        /// Select Venn statement found no records
        /// </summary>
        PortfolioTableCorrupt = -6,
        /// <summary>
        /// Missing requirement export step
        /// </summary>
        ExportIncomplete = -7,

        /// <summary>
        /// Not a databse connection Exception
        /// </summary>
        UnknownException = -5,

       DatabaseError = -8,

        /// <summary>
        /// A permissions error was detected when writing out to the file system.
        /// The parent folder is likely to be read-only, write-protected or otherwise blocking this action.
        /// </summary>
        ExportIoUnauthorized = -4,

        /// <summary>
        /// An input/output error was detected when writing out to the file system. The folder and filename selected
        /// are likely to have triggerred an OS level exception, possibly the file is missing or cannot be written to
        /// </summary>
        ExportIoError = -3
    }
}
