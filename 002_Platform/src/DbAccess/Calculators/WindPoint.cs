namespace Risk.Platform.DbAccess.Calculators {
    /// <summary>
    /// Wind speeds of a region
    /// </summary>
    internal struct WindPoint {
        public int RegionId;
        /// <summary>
        /// Held as decimal, unlike the float and double used elsewhere, so mixing them needs
        /// explicit casts.
        /// </summary>
        public decimal OpenMax;
        public decimal LocalMax;
    }
}
