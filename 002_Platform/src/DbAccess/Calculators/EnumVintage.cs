namespace Risk.Platform.DbAccess.Calculators {
    /// <summary>
    /// Construction period of a building
    /// </summary>
    internal enum EnumVintage : byte {
        /// <summary>
        /// Pre81 and Post80 split the years at the 1980/1981 boundary without overlap.
        /// </summary>
        Pre81 = 0,
        Post80 = 1
    }
}
