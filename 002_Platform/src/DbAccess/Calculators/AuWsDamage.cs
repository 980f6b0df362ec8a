namespace Risk.Platform.DbAccess.Calculators {
    /// <summary>
    /// Damage data for a location, split before and after the building code change
    /// </summary>
    internal struct AuWsDamage {
        public int GeoId;
        public double Fraction;
        /// <summary>
        /// Ratio between the parts before and after the building code change, which the Pre and
        /// Post pairs below split.
        /// </summary>
        public float PrePostRatio;
        public bool IsBusinessInterruption;
        /// <summary>
        /// Claims and damage distributions are kept apart, with one of each for either side of the
        /// code change.
        /// </summary>
        public AuWsDistribution ClaimsPre;
        public AuWsDistribution ClaimsPost;
        public AuWsDistribution Pre;
        public AuWsDistribution Post;
    }

    /// <summary>
    /// Distribution parameters of a damage or claims ratio
    /// </summary>
    internal struct AuWsDistribution {
        public float UpperLim;
        public float Mu;
        public float Sigma;
        public float Mean;
        public float LowerLim;
        public bool NoBeta;
    }
}
