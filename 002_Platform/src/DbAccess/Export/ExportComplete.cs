namespace Risk.Platform.DbAccess.Export
{
    /// <summary>
    /// Data structure to hold output from ExportTable
    /// </summary>
    public struct ExportCompleteOutput {
        /// <summary>
        /// Indicates the message the export is returning
        /// </summary>
        public EnumExportStatus Result;
        /// <summary>
        /// Returns the path where the exported files are saved
        /// </summary>
        public string Path;
        /// <summary>
        /// Returns the name of the exported filex
        /// </summary>
        public string[] Files;
        /// <summary>
        /// Returns the field delimiter to be used
        /// </summary>
        public string Delimiter;
    }
}
