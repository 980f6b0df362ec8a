namespace Risk.Platform.DbAccess.Calculators {
    /// <summary>
    /// A depth given as mean and standard deviation
    /// </summary>
    internal struct Depth {
        public double Mean;
        /// <summary>
        /// Spread of the depth, in the same units as Mean.
        /// </summary>
        public double StdDev;
    }

    /// <summary>
    /// A depth together with the fraction it applies to
    /// </summary>
    internal struct DepthFraction {
        /// <summary>
        /// Share that this depth applies to, paired with the Depth value below.
        /// </summary>
        public double Fraction;
        public double Depth;
    }
}
