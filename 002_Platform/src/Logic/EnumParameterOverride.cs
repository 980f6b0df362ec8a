namespace Risk.Platform.Logic
{
    /// <summary>
    /// How a calculation parameter overrides an exposure column: not at all, only where the column has no value, or always
    /// </summary>
    public enum EnumParameterOverride
    {
        /// <summary>
        /// None is zero, so a field left at its default means no override.
        /// </summary>
        None = 0,
        DefaultOnly = 1,
        Force = 2
    }
}
