/*
 * Pairs a sampled claims and damage ratio with the analytical mean and variance of each.
 */
namespace Risk.Platform.DbAccess.Calculators
{
    /// <summary>
    /// Claim and damage ratio structure
    /// </summary>
    internal struct ClaimDamage
    {
        public float ClaimsRatio;
        public float DamageRatio;

        /// <summary>
        /// These are mean and variance pairs, not standard deviations.
        /// </summary>
        public float AnalyticalClaimsRatioMean;
        public float AnalyticalClaimsRatioVar;
        public float AnalyticalDamageRatioMean;
        public float AnalyticalDamageRatioVar;
    }
}
