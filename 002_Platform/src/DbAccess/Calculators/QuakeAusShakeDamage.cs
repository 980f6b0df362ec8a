/*
 * Computes one cover's claim damage for an event: it draws a random number keyed by location,
 * cover, line of business, event, peril, region and seed, then samples the event's quantiles for
 * that cover, with the claims ratio fixed at 1.
 */
using Risk.Platform.Data;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Calculators
{
	internal class QuakeAusShakeDamage : DamageBase<EventShakeHazard>
	{
		private readonly ILossModelRandomFunc _randomFunc = new LossModelRandomFunc();

		protected override ClaimDamage CalculateClaimDamage(EventShakeHazard hazard, UniExposure exposure, CalculationParameters damageParams, UniCover cover)
		{
			// A cover with no quantile rows for this event gets a default ClaimDamage.
			if (!hazard.Quantiles.ContainsKey(cover.CoverId))
				return default(ClaimDamage);

			const EnumPeril peril = EnumPeril.Quake;
			const string region = "au";

			var rngParams = new RandomFuncParams(exposure.LocId, cover.CoverId, exposure.LobId, hazard.EventId, peril, region, damageParams.Seed, 0);
			var randomDouble = _randomFunc.RandomDouble(rngParams);

			// Only v0 of the random draw is used.
			var damageRatio = QuakeAusSampler.SampleDamageLoss(randomDouble.v0, damageParams.IndividualRiskMode, hazard.Quantiles[cover.CoverId]);
			return new ClaimDamage
			{
				DamageRatio = damageRatio,
				ClaimsRatio = 1.0f
			};
		}
	}
}
