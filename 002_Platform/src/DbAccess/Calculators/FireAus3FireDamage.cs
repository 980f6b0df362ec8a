/*
 * Turns one fire event and one exposure into a claim damage. A random forest read from a PMML file
 * in local storage gives a loss probability from the exposure's features, and a randomly chosen
 * quantile of the event's loss factor scales it.
 */
using System.IO;
using Risk.Platform.DbAccess.Calculators.ML;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Calculators
{
    internal class FireAus3FireDamage : DamageBase<EventFireHazard>
    {
        private readonly ILossModelRandomFunc _randomFunc = new LossModelRandomFunc();

        // multiary contract classifier model for vulnerability
        private static readonly MultiaryRandomForest RfVulnerability = new MultiaryRandomForest(
            Path.Combine(LocalStorage.LocalBasePath, "fireaus", "vulnerability_rf_pmml_within_ba_no_x_y_250_trees.pmml"),
            FireAus3Calculator.CategorySetToByte);

        /// <summary>
        /// Sets the shared static forest to average its trees on every call before computing. The
        /// draw comes from a sequence built from the location, cover, LobId, event, peril, country
        /// and run seed. A uniform of 0.37 over 20 quantiles picks index 7, so the damage ratio is
        /// the probability times q8; a uniform in [0,1) keeps the index inside the array.
        /// </summary>
        protected override ClaimDamage CalculateClaimDamage(EventFireHazard hazard, UniExposure exposure,
            CalculationParameters damageParams, UniCover cover)
        {
            RfVulnerability.OverrideAggregationMethod(EnumEnsembleAggregationMethod.Average);
            var randomParams = new RandomFuncParams(exposure.LocId, cover.CoverId, exposure.LobId, hazard.EventId, EnumPeril.Bushfire, "au", damageParams.Seed);
            var randomSequence = new RandomFuncSequence(_randomFunc, randomParams);
            double lossProbability = FireAus3FireDamage.RfVulnerability.Compute(exposure.Features, 1);
            var uniform = randomSequence.NextDouble();
            var index = (int)(uniform * hazard.FactorQuantiles.Length);
            float factor = hazard.FactorQuantiles[index];
            return new ClaimDamage
            {
                DamageRatio = (float)lossProbability * factor,
                ClaimsRatio = 1f,
            };
        }
    }
}
