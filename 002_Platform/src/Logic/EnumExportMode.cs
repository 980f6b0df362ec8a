namespace Risk.Platform.Logic {
    /// <summary>
    /// Specified how conditional filtering should be applied during export
    /// </summary>
    public enum EnumExportMode {
        /// <summary>
        /// All results are selected for export
        /// </summary>
        AllPortfolioResults,
        /// <summary>
        /// The filter conditions have to be met to filter the underlying exposure table
        /// </summary>
        FilteredExposures
    }
}
