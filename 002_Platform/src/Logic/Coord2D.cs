namespace Risk.Platform.Logic
{
    /// <summary>
    /// Hold an X-Y point. Basically a struct friendly System.Drawing.Point
    /// </summary>
    public struct Coord {
        /// <summary>
        /// Doubles rather than the ints of System.Drawing.Point, so fractional coordinates are
        /// kept.
        /// </summary>
        public double X;
        public double Y;
    }
}
