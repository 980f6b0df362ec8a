using System;
using System.Collections.Generic;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Calculators
{
    /// <summary>
    /// Cyclone damage from the event's gusts over the regions of the location, weighted by their fractions and split
    /// between buildings from before 1981 and after 1980 by CyclAusSampler. Reading of CyclAusParams, with v the gust in m/s
    /// (the local gust; the open-terrain gust for a high rise, which stands above the local shelter) less WindAdj of the
    /// vintage and line of business in the location's wind region:
    /// mean = 1 - exp(-(v/MeanA1)^MeanA2), recalibrated on the logit scale, logit(Mean) = MeanAdjA1 + MeanAdjA2 logit(mean);
    /// LowerLim, the chance of a zero ratio, and UpperLim, one less the chance of a ratio of one, are 1 up to A1 and
    /// exp(-((v - A1)/A2)^A3) above it (no LowerLim for damage: a claim always has some);
    /// Sigma = exp(SdA1 + SdA2 Mean), and Mu puts the median of the sampler's branch on Mean.
    /// Vintage: built up to 1980 is pre-1981, later post-1980; year unknown, the location's pre/post ratio (its pre-1981 share).
    /// </summary>
    internal class CyclAusWindDamage : DamageBase<EventWindHazard>
    {
        /// <summary>
        /// Wind region (1 to 4, as in WindAdj) and market pre-1981 shares: nothing in the code or its data gives them by
        /// location, so every location is in region 2, whose adjustment is 0 for both vintages, and is half pre-1981 when
        /// neither its year built nor its pre/post ratio is known
        /// </summary>
        private static readonly LocProperties AnyLocation = new LocProperties
        {
            WindRegion = 2,
            PrePostRatio = new Dictionary<EnumLineOfBusiness, float>
            {
                { EnumLineOfBusiness.Residential, 0.5f }, { EnumLineOfBusiness.Commercial, 0.5f }, { EnumLineOfBusiness.Industrial, 0.5f }
            }
        };

        /// <summary>
        /// Shared by every call; the draws depend only on the RandomFuncParams given to each
        /// sequence.
        /// </summary>
        private readonly ILossModelRandomFunc _randomFunc = new LossModelRandomFunc();

        protected override ClaimDamage CalculateClaimDamage(EventWindHazard hazard, UniExposure exposure, CalculationParameters damageParams, UniCover cover)
        {
            // Seeded by location, cover, line of business, event, peril and seed, so the same
            // inputs repeat the same draws. All wind regions of the event consume this one
            // sequence in loop order.
            var sampler = new RandomFuncSequence(_randomFunc, new RandomFuncParams(exposure.LocId, cover.CoverId, exposure.LobId,
                hazard.EventId, EnumPeril.Cyclone, "au", damageParams.Seed));
            // a cover or line of business without a parameter set takes no damage
            if (!CyclAusParams.Params.TryGetValue(new CyclAusKey(cover.CoverId, EnumVintage.Pre81, exposure.LobId), out var pre)
                || !CyclAusParams.Params.TryGetValue(new CyclAusKey(cover.CoverId, EnumVintage.Post80, exposure.LobId), out var post)
                || !CyclAusParams.WindAdj.TryGetValue(new WindAdjKey(EnumVintage.Pre81, exposure.LobId), out var preAdjs)
                || !CyclAusParams.WindAdj.TryGetValue(new WindAdjKey(EnumVintage.Post80, exposure.LobId), out var postAdjs))
            {
                return new ClaimDamage();
            }
            var props = exposure.Props;
            // Year built wins: 1980 gives 1 (all pre-1981) and 1981 gives 0. Without a year, a
            // missing or negative PrePostRatio falls back to the 0.5 market share.
            var prePostRatio = props.YearBuilt > 0 ? (props.YearBuilt <= 1980 ? 1f : 0f)
                : props.PrePostRatio >= 0 ? (float)props.PrePostRatio.Value : AnyLocation.PrePostRatio[exposure.LobId];
            var preAdj = preAdjs[AnyLocation.WindRegion];
            var postAdj = postAdjs[AnyLocation.WindRegion];

            var result = new ClaimDamage();
            foreach (var wind in hazard.Winds)
            {
                // A Highrise that is null counts as not high rise and takes the local gust.
                var gust = (double)(props.Highrise == true ? wind.OpenMax : wind.LocalMax);
                // Each region is sampled separately with its own fraction, and the region results
                // are summed.
                var regionDamage = CyclAusSampler.SampleDamageLoss(sampler, new AuWsDamage
                {
                    Fraction = hazard.Fracs[wind.RegionId],
                    PrePostRatio = prePostRatio,
                    IsBusinessInterruption = cover.CoverId == EnumCover.BusinessInterruption,
                    ClaimsPre = Claims(pre.Claims, gust - preAdj),
                    ClaimsPost = Claims(post.Claims, gust - postAdj),
                    Pre = Damage(pre.Damage, gust - preAdj),
                    Post = Damage(post.Damage, gust - postAdj)
                }, damageParams.IndividualRiskMode);
                result.DamageRatio += regionDamage.DamageRatio;
                result.ClaimsRatio += regionDamage.ClaimsRatio;
            }
            return result;
        }

        private static AuWsDistribution Claims(ClaimsRatioParams p, double gust)
        {
            return Distribution(gust, p.MeanA1, p.MeanA2, p.MeanAdjA1, p.MeanAdjA2, p.SdA1, p.SdA2,
                Survival(gust, p.LowerLimA1, p.LowerLimA2, p.LowerLimA3), Survival(gust, p.UpperLimA1, p.UpperLimA2, p.UpperLimA3));
        }

        private static AuWsDistribution Damage(DamageRatioParams p, double gust)
        {
            return Distribution(gust, p.MeanA1, p.MeanA2, p.MeanAdjA1, p.MeanAdjA2, p.SdA1, p.SdA2,
                0, Survival(gust, p.UpperLimA1, p.UpperLimA2, p.UpperLimA3));
        }

        private static AuWsDistribution Distribution(double gust, double meanA1, double meanA2, double adjA1, double adjA2,
            double sdA1, double sdA2, double lowerLim, double upperLim)
        {
            // the odds of mean = 1 - exp(-x) are exp(x) - 1
            var x = Math.Pow(Math.Max(gust, 0) / meanA1, meanA2);
            // This is the logistic of adjA1 + adjA2 * log(odds). For a very large x, exp overflows
            // to infinity, and with adjA2 above 0 the mean comes out as 1.
            var mean = (float)(1 / (1 + Math.Exp(-adjA1) * Math.Pow(Math.Exp(x) - 1, -adjA2)));
            return new AuWsDistribution
            {
                Mean = mean,
                Mu = (float)(mean > 0.7 ? Math.Log(1 - mean) : mean > 0.3 ? 0.5 : Math.Log(mean)),
                Sigma = (float)Math.Exp(sdA1 + sdA2 * mean),
                LowerLim = (float)lowerLim,
                UpperLim = (float)upperLim
            };
        }

        private static double Survival(double gust, double a1, double a2, double a3)
        {
            // With a1 = 30, a2 = 10 and a3 = 2, a gust of 40 gives exp(-1), about 0.37.
            return gust > a1 ? Math.Exp(-Math.Pow((gust - a1) / a2, a3)) : 1;
        }
    }
}
