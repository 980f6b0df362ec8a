namespace Risk.Platform.DbAccess.Calculators {
    /// <summary>
    /// Stone size and area of a hail ellipse
    /// </summary>
    internal struct EllipseInfo {
        /// <summary>
        /// Stone size for the ellipse, with the area below.
        /// </summary>
        public float StoneSize;
        public float Area;
    }
}
