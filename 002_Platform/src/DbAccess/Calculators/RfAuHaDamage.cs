using System.Collections.Generic;

namespace Risk.Platform.DbAccess.Calculators {
    /// <summary>
    /// Hail damage of a postcode
    /// </summary>
    public struct RfAuHaDamage {
        /// <summary>
        /// One postcode's damage, where Damages holds one distribution per coverage level.
        /// </summary>
        public int NumSamples;
        public int Postcode;
        public bool IsBusinessInterruption;
        public IList<RfAuHaDistribution> Damages;
    }

    /// <summary>
    /// Damage and claims distribution for a coverage level
    /// </summary>
    public struct RfAuHaDistribution {
        public float Coverage;
        public float Claims;
        public float ClaimsUpper;
        public float ClaimsLower;
        public float LowerLim;
        public float Mean;
        public float Sigma;
        public float AnalyticalDamageMeanMean;
        public float AnalyticalDamageMeanVar;
        public float AnalyticalClaimsMeanMean;
        public float AnalyticalClaimsMeanVar;
    }
}
