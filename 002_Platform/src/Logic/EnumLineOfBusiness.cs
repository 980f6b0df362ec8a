namespace Risk.Platform.Logic
{
    /// <summary>
    /// Enume of all the "Line of Businesses" or "cover types" or "building codes" available to CAPave
    /// </summary>
    public enum EnumLineOfBusiness : byte
    {
        /// <summary>
        /// All is 0, so a default-initialised field means All rather than one line.
        /// </summary>
        All = 0,
        Residential = 1,
        Commercial = 2,
        Industrial = 3
    }
}
