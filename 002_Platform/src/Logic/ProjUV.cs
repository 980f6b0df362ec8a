namespace Risk.Platform.Logic
{
    /// <summary>
    /// UV coordinates
    /// </summary>
    public struct ProjUV
    {   /// <summary>
        /// Distance from Y-axis
        /// </summary>
        public double u;
        /// <summary>
        /// Distance from X-axis
        /// </summary>
        public double v;
    }
}
