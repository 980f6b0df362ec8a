/*
 * Works out a location's gross loss from per-cover ground-up losses by applying deductibles, then
 * limits, first per cover and, when the finance terms say so, at site level. AggregateGross writes
 * its results into the CoverLosses it is given: each cover's Gross and the aggregate's Groundup,
 * ClaimRatio and Gross. Each cover takes its own deductible or limit if set, and otherwise a share
 * of the location amount sized by its part of total cover value. Outside individual-risk mode,
 * every deductible and limit is scaled by the claim ratio.
 */
using Risk.Platform.DbAccess.Calculators.Host;
using Risk.Platform.Logic;
using Risk.Platform.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Risk.Platform.DbAccess.Calculators
{
    internal static class FinancialCalculator
    {
        /// <summary>
        /// Result is floored at 0. Example: groundup 100, deductible 30, claimRatio 0.5 gives 85
        /// when not in individual mode and 70 in individual mode.
        /// </summary>
        internal static float ApplyDeductible(float groundup, float deductible, float claimRatio, bool individualRiskMode)
        {
            if (individualRiskMode)
            {
                //subtract just the deductible
                return Math.Max(0, groundup - deductible);
            }
            else
            {
                //deductible amplified to full amount if claim ratio is not 100%
                return Math.Max(0, groundup - deductible * claimRatio);
            }
        }

        /// <summary>
        /// Example: gross 100, limit 80, claimRatio 0.5 gives 40 when not in individual mode and 80
        /// in individual mode.
        /// </summary>
        internal static float ApplyLimit(float gross, float limit, float claimRatio, bool individualRiskMode)
        {
            //so it does not have to be mutable
            var localGross = gross;

            if (individualRiskMode)
            {
                //limit on gross remains just that
                return Math.Min(localGross, limit);
            }
            else
            {
                //limit amplified to full amount if claim ratio is not 100% 
                return Math.Min(localGross, limit * claimRatio);
            }
        }

        internal static void AggregateGross(CoverLosses lossByCover, UniExposure exposure, bool individualRiskMode)
        {
            lossByCover.AggregateLossCover.Groundup = lossByCover.Losses.Sum(c => c.Value.Groundup);
            lossByCover.AggregateLossCover.ClaimRatio = lossByCover.Losses.Average(c => c.Value.ClaimRatio);

            var deductible = exposure.Finance.Deductible;
            var limit = exposure.Finance.Limit;

            // Gives each cover its fraction of the location amounts. Covers valued 300 and 100 get
            // 0.75 and 0.25, so a location deductible of 40 splits into 30 and 10.
            var totalCoverValue = exposure.Covers.Sum(c => c.Value);

            foreach (var cover in exposure.Covers)
            {
                // Covers with no loss entry are skipped and keep no gross.
                if (lossByCover.Losses.ContainsKey(cover.CoverId))
                {
                    var coverDeductible = InferDeductibleOrLimit(cover.Deductible, deductible, 0, (float)(cover.Value / totalCoverValue));
                    lossByCover.Losses[cover.CoverId].Gross = ApplyDeductible((float)lossByCover.Losses[cover.CoverId].Groundup, coverDeductible, (float)lossByCover.Losses[cover.CoverId].ClaimRatio, individualRiskMode);
                }
            }

            //deductible at LOC level
            switch (exposure.Finance.DeductibleType)
            {
                // The whole location deductible is applied once to the aggregate ground-up. The
                // result is capped by the sum of the per-cover grosses.
                case EnumDeductibleLimitType.Site:
                    var adjustedLocDeductible = InferDeductibleOrLimit(null, deductible, 0, 1);
                    lossByCover.AggregateLossCover.Gross =
                        Math.Min(lossByCover.Losses.Sum(gr => gr.Value.Gross),
                                 ApplyDeductible((float)lossByCover.AggregateLossCover.Groundup, adjustedLocDeductible, (float)lossByCover.AggregateLossCover.ClaimRatio, individualRiskMode));
                    break;

                // Any other deductible type simply adds up the per-cover grosses.
                default:
                    lossByCover.AggregateLossCover.Gross = lossByCover.Losses.Sum(c => c.Value.Gross);
                    break;
            }




            //now we have the cover and LOC level gross, we have to try to recover a PROPORTIONED mechanism
            //to pr rate losses by cover; it may mean we lose some value....
            //apply gross at COVER level, then all up to LOC level
            var proportionedGrossByCover = new Dictionary<EnumCover, float>();

            var sumCoverLosses = lossByCover.Losses.Sum(x => x.Value.Gross);
            foreach (var coverid in lossByCover.Losses.Keys)
            {
                // Rescales the cover grosses so they add up to the aggregate gross. Aggregate 60
                // with covers at 50 and 30 gives 37.5 and 22.5. The zero check avoids dividing by
                // zero.
                proportionedGrossByCover[coverid] = (sumCoverLosses == 0) ? 0
                    : (float)(lossByCover.AggregateLossCover.Gross * lossByCover.Losses[coverid].Gross / sumCoverLosses);

            }

            foreach (var cover in exposure.Covers)
            {
                if (lossByCover.Losses.ContainsKey(cover.CoverId))
                {
                    // float.MaxValue as the default leaves gross unlimited when neither the cover
                    // nor the location has a limit.
                    var coverLimit = InferDeductibleOrLimit(cover.Limit, limit, float.MaxValue, (float)(cover.Value / totalCoverValue));
                    lossByCover.Losses[cover.CoverId].Gross = ApplyLimit((float)lossByCover.Losses[cover.CoverId].Gross, coverLimit, (float)lossByCover.Losses[cover.CoverId].ClaimRatio, individualRiskMode);
                    // Both sets are limited: raw cover grosses feed the site-limit branch, and
                    // proportioned ones feed the default branch.
                    proportionedGrossByCover[cover.CoverId] = ApplyLimit(proportionedGrossByCover[cover.CoverId], coverLimit, (float)lossByCover.Losses[cover.CoverId].ClaimRatio, individualRiskMode);
                }
            }

            //now limit gross at the LOC level, which may cause some of the gross to be lost....
            switch (exposure.Finance.LimitType)
            {
                // Limits the aggregate gross, which already reflects the deductible step, and caps
                // it by the sum of the limited cover grosses.
                case EnumDeductibleLimitType.Site:
                    var adjustedLocLimit = InferDeductibleOrLimit(null, limit, float.MaxValue, 1);
                    lossByCover.AggregateLossCover.Gross =
                        Math.Min(lossByCover.Losses.Sum(gr => gr.Value.Gross),
                                 ApplyLimit((float)lossByCover.AggregateLossCover.Gross, adjustedLocLimit, (float)lossByCover.AggregateLossCover.ClaimRatio, individualRiskMode));
                    break;
                default:
                    lossByCover.AggregateLossCover.Gross = proportionedGrossByCover.Sum(x => x.Value);
                    break;
            }
        }

        /// <summary>
        /// An override is returned unscaled, a location value is scaled by fraction, and otherwise
        /// defaultValue is returned. For example, no override, value 1000 and fraction 0.25 give
        /// 250.
        /// </summary>
        private static float InferDeductibleOrLimit(decimal? overrideValue, decimal? value, float defaultValue, float fraction)
        {
            if (overrideValue.HasValue)
            {
                return (float)overrideValue.Value;
            }
            else if (value.HasValue)
            {
                return (float)value.Value * fraction;
            }
            return defaultValue;
        }
    }

}
