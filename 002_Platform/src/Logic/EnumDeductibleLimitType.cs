namespace Risk.Platform.Logic
{
    /// <summary>
    /// Deductible Limit View's Model.
    /// </summary>
    public enum EnumDeductibleLimitType : byte
    {
        /// <summary>
        /// Uses the top byte values, 255 and 254; 0 has no name and is the default.
        /// </summary>
        Cover = 255,

        Site = 254
    }
}
