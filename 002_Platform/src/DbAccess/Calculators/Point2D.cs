namespace Risk.Platform.DbAccess.Calculators {
    /// <summary>
    ///     basically a struct System.Drawing.PointF with a region
    /// </summary>
    internal struct Point {
        /// <summary>
        /// Region travels with the point, which System.Drawing.PointF cannot carry.
        /// </summary>
        public double X;
        public double Y;
        public int Region;
    }
}
