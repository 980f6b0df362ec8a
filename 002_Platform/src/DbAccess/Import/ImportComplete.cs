namespace Risk.Platform.DbAccess.Import {
    /// <summary>
    /// Indicates if the conversion went fine or with warnings or not be able to continue
    /// </summary>
    public enum EnumConversionStatus {
        /// <summary>
        /// Values follow declaration order (Success 0, Error 1, Warning 2), so Warning does not
        /// rank between the other two.
        /// </summary>
        Success,
        Error, //Cannot continue
        Warning
    }

    /// <summary>
    /// Enum of all the possible return codes (representing error conditions or success) available from the exposure import method
    /// </summary>
    public enum EnumImportStatus {
        /// <summary>
        /// Success is the only positive code. Failure codes are not contiguous: -1 to -8, then -10
        /// and -11, then -20 and -99. ImportCancelled at -20 equals
        /// EnumCalculationResult.Cancelled.
        /// </summary>
        Success = 1,
        /// <summary>
        /// The import directory does not exist and cannot be found
        /// </summary>
        DirectoryNotFound = -1,
        /// <summary>
        /// The file selected for importing does not exist at the location specified
        /// </summary>
        FileNotFound = -2,
        /// <summary>
        /// The type of the data contians in the input file could not be identified
        /// </summary>
        UnkownFile= -3,
        /// <summary>
        /// Not called by importer. see ERR_STRUCTURE_ERROR
        /// </summary>
        FileStateInvalid = -4,
        /// <summary>
        /// An error occurred opening or querying the result database
        /// </summary>
        DatabaseError = -5,
        /// <summary>
        /// The user does not have permission to read the file, likely is write-only or inaccessible to the current user for other reason
        /// </summary>
        PermissionError = -6,
        /// <summary>
        /// The structure of the portfolio or result data could not be parsed correctly and may actually be corrupt
        /// </summary>
        RowFormatError = -7, 
        /// <summary>
        /// The input file could not be opened, likely is a spreadsheet
        /// </summary>
        CannotOpen = -8,
        /// <summary>
        /// The fields contained in the header/first row of the input are not able to be processed into CAPave
        /// </summary>
        HeaderInvalid = -10,
        /// <summary>
        /// The input bing supplied is not recognised by CAPave as a real portfolio or result set in a supported format such as CSV or Venn
        /// </summary>
        FileFormatInvalid = -11,
        /// <summary>
        /// An unknown exception occurred while importing and may result in the operation failing to complete
        /// </summary>
        UnknownException = -99,
        /// <summary>
        /// The operation was cancelled via the capave.stop(token) method fro natively calling applications
        /// </summary>
        ImportCancelled = -20
    }

    /// <summary>
    /// Indicates the formatting errors which could result from the file is not selected or CSV is not 
    /// correctly formed.
    /// </summary>
    public enum EnumInputFormatErrors {
        /// <summary>
        /// Indicates that the CSV file was correctly formatted and ready to read.
        /// </summary>
        Ok = 0,
        /// <summary>
        /// Indicates that the file, contained within the file-path, could not be located or the file is locked by other programs.
        /// </summary>
        Inaccessible,
        /// <summary>
        /// Indicates the file could not be read due to corruption or other unknown reasons.
        /// </summary>
        Unreadable,
        /// <summary>
        /// Indicates the case insensitive search for “RESOLUTION” header have failed.
        /// </summary>
        ResolutionColumnError,
        /// <summary>
        /// Indicates the required headers for a specific resolution are not present in the file.
        /// </summary>
        RequiredColumnMissing,
        /// <summary>
        /// Indicates there are more than 1 columns with the same headerName. For example: "AREA_TYPES" and "AREA_TYPES ".
        /// Solution would be to rename of the columns and keep the desired column only.
        /// </summary>
        DuplicateColumn
    }
}
