using System;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Calculators
{
	/// <summary>
	/// Flood damage of a location from the event's depth bands (depth in metres, fraction of the location).
	/// Depth-damage curves: the damage ratio rises linearly with the water above the floor (depth less floor height)
	/// to the cover's maximum (building 0.6, contents 0.9, business interruption 0.5), reached at 1.5 m for residential
	/// risks and 3 m for commercial and industrial ones; a motor cover takes the water above ground and is lost at 0.5 m.
	/// No water above the floor, no loss. Building type enters through the floor height it defaults (0.3 m, 1.0 m for
	/// building type 3, as the exposure loader applies them). Extra costs (clean-up, debris removal) add 10% to
	/// building and contents losses.
	/// </summary>
	internal class FloodAusWaterDamage : DamageBase<EventDepthHazard>
	{
		private const float ExtraCostsRatio = 0.1f;

		private readonly ILossModelRandomFunc _randomFunc = new LossModelRandomFunc();

		protected override ClaimDamage CalculateClaimDamage(EventDepthHazard hazard, UniExposure exposure, CalculationParameters damageParams, UniCover cover)
		{
			var result = new ClaimDamage();
			// Individual risk mode settles the location in a single depth band and gives a claim
			// of all or nothing. The other mode averages over every band, weighted by its
			// fraction.
			if (damageParams.IndividualRiskMode)
			{
				// one band for the location, the same for all its covers
				var rfParams = new RandomFuncParams(exposure.LocId, EnumCover.Building, exposure.LobId, hazard.EventId,
					EnumPeril.RiverineFlood, "au", damageParams.Seed);
				var randomNumber = new RandomFuncSequence(_randomFunc, rfParams).NextDouble();
				var total = 0.0;
				foreach (var band in hazard.DepthFractions)
				{
					// The fractions are walked cumulatively. If they sum to less than the drawn
					// number, no band is picked and the claim stays zero.
					if (randomNumber < total + band.Fraction)
					{
						result.DamageRatio = DamageRatio(band.Depth, exposure, cover.CoverId);
						result.ClaimsRatio = result.DamageRatio > 0 ? 1f : 0f;
						break;
					}
					total += band.Fraction;
				}
			}
			else
			{
				foreach (var band in hazard.DepthFractions)
				{
					var damageRatio = DamageRatio(band.Depth, exposure, cover.CoverId);
					// Example for a residential building with a 0.3 m floor. Bands are 0.4 at 1.0
					// m and 0.6 at 2.0 m, giving ratios 0.28 and 0.6 (capped). The damage ratio is
					// 0.472 and the claims ratio is 1.0.
					result.DamageRatio += (float)band.Fraction * damageRatio;
					result.ClaimsRatio += damageRatio > 0 ? (float)band.Fraction : 0f;
				}
			}
			return result;
		}

		protected override float ExtraCosts(float guDmg, EventDepthHazard hazard, UniExposure exposure, CalculationParameters damageParams, UniCover cover)
		{
			return cover.CoverId == EnumCover.Building || cover.CoverId == EnumCover.Contents ? ExtraCostsRatio * guDmg : 0f;
		}

		private static float DamageRatio(double depth, UniExposure exposure, EnumCover cover)
		{
			if (cover == EnumCover.Motor)
			{
				// Negative depth counts as zero. A depth of 0.25 m gives a ratio of 0.5.
				return (float)Math.Min(1.0, Math.Max(0.0, depth) / 0.5);
			}
			// A stated floor height wins over the building type default, even when it is zero.
			var floorHeight = exposure.Props.FloorHeight ?? (exposure.Props.BuildingTypeId == 3 ? 1.0M : 0.3M);
			var aboveFloor = depth - (double)floorHeight;
			if (aboveFloor <= 0)
			{
				return 0f;
			}
			var fullDepth = exposure.LobId == EnumLineOfBusiness.Commercial || exposure.LobId == EnumLineOfBusiness.Industrial ? 3.0 : 1.5;
			return (float)(MaxDamageRatio(cover) * Math.Min(1.0, aboveFloor / fullDepth));
		}

		private static double MaxDamageRatio(EnumCover cover)
		{
			switch (cover)
			{
				case EnumCover.Building:
					return 0.6;
				case EnumCover.Contents:
					return 0.9;
				case EnumCover.BusinessInterruption:
					return 0.5;
				default:
					// Motor never reaches this switch. Any other cover gets no flood damage.
					return 0;
			}
		}
	}
}
