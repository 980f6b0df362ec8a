namespace Risk.Platform.DbAccess.Calculators {
    /// <summary>
    /// Structure that holds claims and damage ratio parameters for CalculateCurclAustralia
    /// </summary>
    /// // ReSharper disable InconsistentNaming
    internal struct CyclAusParamSet {
        /// <summary>
        /// Claims carries lower-limit coefficients that Damage lacks, because DamageRatioParams has
        /// no LowerLim fields.
        /// </summary>
        public ClaimsRatioParams Claims;
        public DamageRatioParams Damage;
    }

    /// <summary>
    /// Structure that holds claims ratio parameters for CalculateCurclAustralia
    /// </summary>
    internal struct ClaimsRatioParams {
        /// <summary>
        /// Mean and SD coefficients come in A1/A2 pairs, while upper and lower limits add a third
        /// term, A3.
        /// </summary>
        public double MeanA1;
        public double MeanA2;
        public double MeanAdjA1;
        public double MeanAdjA2;
        public double UpperLimA1;
        public double UpperLimA2;
        public double UpperLimA3;
        public double LowerLimA1;
        public double LowerLimA2;
        public double LowerLimA3;
        public double SdA1;
        public double SdA2;
    }

    /// <summary>
    /// Structure that holds damage ratio parameters for CalculateCurclAustralia
    /// </summary>
    internal struct DamageRatioParams {
        public double MeanA1;
        public double MeanA2;
        public double MeanAdjA1;
        public double MeanAdjA2;
        public double UpperLimA1;
        public double UpperLimA2;
        public double UpperLimA3;
        public double SdA1;
        public double SdA2;
    }
}
