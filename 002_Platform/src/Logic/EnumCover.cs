namespace Risk.Platform.Logic
{
    /// <summary>
    /// Enum defining all the available 'cover types' available in the cover_dataset column.
    /// </summary>
    public enum EnumCover : byte
    {
        /// <summary>
        /// Stored as bytes in cover_dataset and shifted into bits 24-31 of the random counter, so
        /// renumbering changes existing data and every drawn number.
        /// </summary>
        Building = 1,
        Contents = 2,
        BusinessInterruption = 3,
        Motor = 4,
        Additional = 5
    }
    /// <summary>
    /// Enum defing the filter options available on the user interface for filtering down to a given cover type
    /// </summary>
    public enum EnumCoverFilter
    {
        /// <summary>
        /// Values 1 to 4 match the EnumCover of the same cover; All and the combined filter have no
        /// single cover.
        /// </summary>
        All = 0,
        BuildingOnly = 1,
        ContentsOnly = 2,
        BusinessInterruptionOnly = 3,
        MotorVehicleOnly = 4,
        BuildingAndContentsCombined = 5,
    }

    
}
