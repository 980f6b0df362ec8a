namespace Risk.Platform.Logic {
    /// <summary>
    /// ST19-79: Parameters to filter the underlying PORTFOLIO table during export, as used by Export + UI
    /// </summary>
    public struct ExposureFilterParams {
        /// <summary>
        /// Changes the resolution of the exposure and potentially provides some filtering criteria
        /// </summary>
        public EnumResolution Resolution;
        /// <summary>
        /// Degree of visibility of the underlying exposure table
        /// </summary>
        public EnumLineOfBusiness LineOfBusiness;
        /// <summary>
        /// Changes the cover type of the results
        /// </summary>
        public EnumCoverFilter CoverFilter;
        /// <summary>
        /// Only include locations with an aggregated IL above this threshold in the final output
        /// </summary>
        /// <remarks>Currently very experimental!</remarks>
        public decimal SumInsured;
        /// <summary>
        /// We can choose to *not* include other perils in the results (only really needed for special cases)
        /// </summary>
        public EnumPeril NotAccountedForPeril;
        /// <summary>
        /// Should we include the event information for the selected results?
        /// </summary>
        public bool IsAccountedInScope;
        /// <summary>
        /// Indicate if the underlying exposure used in the portfolio calculation has retroactively become filtered.
        /// </summary>
        public bool Optimised;
        /// <summary>
        /// ST-19-79: Specifies the resolution level of the exposure or result where an exposure
        /// filtering is going to occur.If the portfolio already has a native resolution, this should be
        /// passed in so CalculatorsAccessor.GetResultsReferenceSourceColumns won't ask the resolution from CAPAVE_PORTFOLIO.
        /// </summary>
        public EnumResolution NativeResolution;
        /// <summary>
        /// Enum values are 1 and 2, so the default of 0 matches neither ByPeril nor ByPortfolio;
        /// set this explicitly.
        /// </summary>
        public EnumResultPackBreakdown BreakdownType;
        /// <summary>
        /// Null unless assigned, as with any string field of a struct.
        /// </summary>
        public string CountryCode;
        /// <summary>
        /// Control whether undefined peril should also be included in the export
        /// </summary>
        public bool IncludeEventInfo;
        /// <summary>
        /// Acts as a where filter to extract a minimum value for the gross premium, when selecting the exposure.
        /// This is only applicable if the filtered extract is being performed on an exposure table.
        /// </summary>
        public string MinGross;
    }
}
