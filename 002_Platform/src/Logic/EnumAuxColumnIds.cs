namespace Risk.Platform.Logic
{
    /// <summary>
    /// Columns of importance to the application flow which may or may not be visible for a particular resolution.
    /// </summary>
    public enum EnumAuxColumnIds
    {
        /// <summary>
        /// Region ids sit at -999999 and -999998, well away from TotalsColumnId at -1.
        /// </summary>
        RegionColumnId = -999999,
        RegionColumnName = -999998,
        TotalsColumnId = -1
    }
}
