/*
 * Turns one hazard event and one exposure into per-cover ground-up losses and adds them to a loss
 * buffer or a host list. Subclasses supply the per-cover damage; Sample repeats it NumSamples
 * times on consecutive seeds and can then run an analytical pass whose mean and standard deviation
 * are stored as sample ids -1 and -2. SampleCoverLoss builds the cover losses and AddLoss grosses
 * them up and filters them. YearNumLookup and LelrLookup must be set before sampling, and
 * HostCalculator before SampleForHost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using Risk.Platform.Data;
using Risk.Platform.DbAccess.Accessors;
using Risk.Platform.DbAccess.Calculators.Host;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Calculators
{
	public class EventHazardBase
	{
		public int EventId;
	}
	internal abstract class DamageBase<T> where T : EventHazardBase
	{
		protected abstract ClaimDamage CalculateClaimDamage(T hazard, UniExposure exposure, CalculationParameters damageParams, UniCover cover);

		protected virtual ClaimDamage CalculateAnalyticalClaimDamage(T hazard, UniExposure exposure, CalculationParameters damageParams, UniCover cover)
		{
			// Default zero ratios mean every cover is skipped in SampleCoverLoss and the
			// analytical pass yields no losses.
			return default(ClaimDamage);
		}

		public HostCalculatorBase HostCalculator { get; set; }

		public Func<int, int> YearNumLookup { get; set; }

		public Func<int, float> LelrLookup { get; set; }

		protected virtual float ExtraCosts(float guDmg, T hazard, UniExposure exposure, CalculationParameters damageParams, UniCover cover)
		{
			return 0f;
		}

		public virtual void Sample(T hazard, UniExposure exposure, UniLossBuffer losses, CalculationParameters damageParams)
		{
			// Working on a clone keeps the caller's Seed unchanged, so the analytical pass uses
			// the original seed; e.g. Seed 100 and NumSamples 3 give seeds 100, 101, 102 for
			// sample ids 1 to 3.
			CalculationParameters calculationParameters = damageParams.Clone();
			for (var i = 1; i <= damageParams.NumSamples; i++)
			{
				calculationParameters.Seed = damageParams.Seed + i - 1;
				var lossByCover = SampleCoverLoss(hazard, exposure, losses, calculationParameters, i, CalculateClaimDamage);
				AddLoss(exposure, calculationParameters, losses, lossByCover, i);
			}
			if (!damageParams.ComputeAnalyticalLoss) return;
			var coverLossesAMean = SampleCoverLoss(hazard, exposure, losses, damageParams, -1, CalculateAnalyticalClaimDamage);
			if (coverLossesAMean.Losses == null) return;
			// Cloned before the loop below rewrites Groundup and ClaimRatio on the mean copy.
			var coverLossesAStD = coverLossesAMean.Clone();
			foreach (var loss in coverLossesAMean.Losses)
			{
				loss.Value.Groundup = loss.Value.GroundupAMean;
				loss.Value.ClaimRatio = loss.Value.ClaimRatioAMean;
			}
			AddLoss(exposure, damageParams, losses, coverLossesAMean, -1);  // tag Analytical A miu as -1
			foreach (var loss in coverLossesAStD.Losses)
			{
				loss.Value.Groundup = loss.Value.GroundupAStD;
				// Ground-up was already stored as a standard deviation; the claim ratio is stored
				// as a variance, so its square root is taken here.
				loss.Value.ClaimRatio = Math.Sqrt(loss.Value.ClaimRatioAVar);
			}
			AddLoss(exposure, damageParams, losses, coverLossesAStD, -2);   // tag Analytical A StD as -2
		}

		private void AddLoss(UniExposure exposure, CalculationParameters damageParams, UniLossBuffer losses, CoverLosses lossByCover, int sampleID)
		{
			if (lossByCover.Losses == null) return;
			// Aggregate claim ratio is the plain mean over covers, e.g. 0.2 and 0.4 give 0.3.
			lossByCover.AggregateLossCover.ClaimRatio = lossByCover.Losses.Sum(x => x.Value.ClaimRatio) / lossByCover.Losses.Count();
			FinancialCalculator.AggregateGross(lossByCover, exposure, damageParams.IndividualRiskMode);
			// The negated comparison also drops a NaN total along with zero and negative ones.
			if (!(lossByCover.AggregateLossCover.Groundup > 0)) return;
			// After grossing, per-cover detail is replaced by an empty dictionary when not
			// reported, so only the aggregate is buffered.
			if (!damageParams.ReportLossByCover) lossByCover.Losses = new Dictionary<EnumCover, Loss>();
			losses.Add(exposure.OriginFileLine, exposure.LocId, lossByCover, sampleID);
		}

		private CoverLosses SampleCoverLoss(T hazard, UniExposure exposure, UniLossBuffer losses, CalculationParameters damageParams, int sampleId, Func<T, UniExposure, CalculationParameters, UniCover, ClaimDamage> CalculateClaimDamageFunc)
		{
			var coverLosss = new CoverLosses
			{
				EventId = hazard.EventId,
				YearNum = YearNumLookup(hazard.EventId),
				HostProps = new ExposureProperty(),
				Losses = new Dictionary<EnumCover, Loss>(),
			};
			var sumClaims = 0f;
			var numCovers = 0;
			foreach (var cover in exposure.Covers)
			{
				var damageRatios = CalculateClaimDamageFunc(hazard, exposure, damageParams, cover);
				// Ground-up loss is ratio times insured value, e.g. 0.05 × 200000 = 10000.
				var gu = damageRatios.DamageRatio * (float)cover.Value;
				var guMean = damageRatios.AnalyticalDamageRatioMean * (float)cover.Value;
				// The standard deviation is not raised by extra costs or amplification below,
				// unlike gu and guMean.
				var guStd = (float)(Math.Sqrt(damageRatios.AnalyticalDamageRatioVar) * (double)cover.Value);
				// A cover is kept if either its sampled or its analytical loss is positive.
				if (gu <= 0 && guMean <= 0) continue;
				if (damageParams.AddExtraCosts)
				{
					gu += ExtraCosts(gu, hazard, exposure, damageParams, cover);
					guMean += ExtraCosts(guMean, hazard, exposure, damageParams, cover);
				}
				if (damageParams.IncludePostLossAmplification)
				{
					// Applied after extra costs, so those costs are amplified as well.
					gu += PostLossAmplificationLoss(gu, hazard, exposure);
					guMean += PostLossAmplificationLoss(guMean, hazard, exposure);
				}
				var loss = new Loss
				{
					Groundup = gu,
					GroundupAMean = guMean,
					GroundupAStD = guStd,
					ClaimRatio = damageRatios.ClaimsRatio,
					ClaimRatioAMean = damageRatios.AnalyticalClaimsRatioMean,
					ClaimRatioAVar = damageRatios.AnalyticalClaimsRatioVar
				};
				coverLosss.Losses.Add(cover.CoverId, loss);
				((ExposureProperty)coverLosss.HostProps).Currency = cover.Currency;
				sumClaims += damageRatios.ClaimsRatio;
				numCovers++;
			}
			// With no kept covers, a new CoverLosses without event or year is returned.
			if (numCovers <= 0) return new CoverLosses();
			return coverLosss;
		}

		protected static Logger Logger = LogManager.GetLogger("DamageBase");

		/// <summary>
		/// Uses the postcode from MedId when present, otherwise ZoneId or LrgId against the metro
		/// Cresta set; an exposure with none of these is logged and treated as non-metro.
		/// </summary>
		private static bool IsInMetro(UniExposure exposure)
		{
			if (!exposure.MedId.HasValue)
			{
				if (exposure.ZoneId.HasValue)
				{
					return UniLossCalculatorBase.MetroCrestas.Contains(exposure.ZoneId.Value);
				}
				if (exposure.LrgId.HasValue)
				{
					return UniLossCalculatorBase.MetroCrestas.Contains(exposure.LrgId.Value);
				}
				Logger.Info("Unknown Metro Exposure classification ");
				return false;
			}
			var postCode = UniLossCalculatorBase.AusGeoPostcode(exposure.MedId.Value);
			return UniLossCalculatorBase.MetroPostcodes.Value.Contains(postCode);
		}

		private float PostLossAmplificationLoss(float guDmg, T hazard, UniExposure exposure)
		{
			if (IsInMetro(exposure))
			{
				// Metro exposures get 60% of the event's factor, e.g. factor 0.2 on 1000 gives 120
				// in metro and 200 elsewhere.
				return LelrLookup(hazard.EventId) * 0.6f * guDmg;
			}
			return LelrLookup(hazard.EventId) * guDmg;
		}

		public virtual bool SampleForHost(T hazard, UniExposure exposure, List<LocationLosses> losses, CalculationParameters damageParams)
		{
			// Events with non-positive ids produce no losses.
			if (hazard.EventId <= 0)
				return false;
			var locLosss = new LocationLosses
			{
				LocId = exposure.LocId,
				EventId = hazard.EventId,
				YearNum = YearNumLookup(hazard.EventId),
				Losses = new Dictionary<EnumCover, Loss>(),
			};
			foreach (var cover in exposure.Covers)
			{
				var damageRatios = CalculateClaimDamage(hazard, exposure, damageParams, cover);
				var gu = damageRatios.DamageRatio * (float)cover.Value;
				if (gu <= 0) continue;

				// Unlike Sample, extra costs are always computed and kept apart in Extra rather
				// than added to Groundup, and no post-loss amplification is applied.
				var extra = ExtraCosts(gu, hazard, exposure, damageParams, cover);
				var loss = new Loss { Groundup = gu, Extra = extra, ClaimRatio = damageRatios.ClaimsRatio };
				locLosss.Losses.Add(cover.CoverId, loss);
			}
			if (locLosss.Losses.Count <= 0) return false;
			// Grossing must run before losses are accumulated to layers.
			HostCalculator.Gross(locLosss, exposure, damageParams.IndividualRiskMode);
			HostCalculator.AccumulateToLayers(locLosss);
			losses.Add(locLosss);
			return true;
		}
	}
}
