using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Calculators
{
    /// <summary>
    /// QuakeNZ damage: the hazard tables give, per cover, the mean damage ratio over all risks and the chance of a claim
    /// </summary>
    internal class QuakeNzDamage : DamageBase<EventQuakeHazard>
    {
        private readonly ILossModelRandomFunc _randomFunc = new LossModelRandomFunc();

        public bool UsingLiquefaction { get; set; }

        protected override ClaimDamage CalculateClaimDamage(EventQuakeHazard hazard, UniExposure exposure, CalculationParameters damageParams, UniCover cover)
        {
            // A missing damage or claims entry for the cover, or a claim chance of zero or less,
            // gives the default ClaimDamage. This also keeps the damage / claims division below
            // away from zero.
            if (!hazard.Damage.TryGetValue(cover.CoverId, out var damage) || !hazard.Claims.TryGetValue(cover.CoverId, out var claims) || claims <= 0)
                return default(ClaimDamage);

            // A potential of 0 or -1 skips liquefaction, so a negative potential never enters the
            // formula.
            if (UsingLiquefaction && hazard.LiquefactionPotential > 0)
            {
                damage = Liquefied(damage, hazard.LiquefactionPotential);
                claims = Liquefied(claims, hazard.LiquefactionPotential);
            }

            if (!damageParams.IndividualRiskMode)
                return new ClaimDamage { DamageRatio = damage, ClaimsRatio = claims };

            // one risk either claims or not; a claim carries the damage of the risks that claim
            var rngParams = new RandomFuncParams(exposure.LocId, cover.CoverId, exposure.LobId, hazard.EventId, EnumPeril.Quake, "nz", damageParams.Seed);
            // Every input to the draw comes from the risk, the event and the seed. A draw below
            // the claim chance means this risk claims.
            if (_randomFunc.RandomDouble(rngParams).v0 >= claims)
                return default(ClaimDamage);
            // Dividing by claims keeps the expected damage equal to the mean: a risk claims with
            // chance claims and then takes damage / claims. For example, damage 0.02 and claims
            // 0.1 give a claiming risk 0.2, which still averages to 0.02.
            return new ClaimDamage { DamageRatio = damage / claims, ClaimsRatio = 1f };
        }

        /// <summary>
        /// Liquefaction: the site's potential (the raster rating or the address's liquefaction index, a byte with 0 for none;
        /// -1 where only a postcode or cresta is known) strikes again, in proportion to the shaking, what the shaking left:
        /// ratio' = 1 - (1 - ratio)(1 - ratio * potential / 255), for damage and claims alike. Both stay within 1, and so does
        /// damage/claims where it was.
        /// </summary>
        private static float Liquefied(float ratio, int potential)
        {
            // With ratio 0.2 and potential 255 the result is 1 - 0.8 * 0.8 = 0.36. With potential
            // 0 the ratio comes back unchanged.
            return 1f - (1f - ratio) * (1f - ratio * potential / (float) byte.MaxValue);
        }
    }
}
