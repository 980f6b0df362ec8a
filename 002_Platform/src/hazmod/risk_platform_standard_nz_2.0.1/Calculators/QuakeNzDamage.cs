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
            if (!hazard.Damage.TryGetValue(cover.CoverId, out var damage) || !hazard.Claims.TryGetValue(cover.CoverId, out var claims) || claims <= 0)
                return default(ClaimDamage);

            if (!damageParams.IndividualRiskMode)
                return new ClaimDamage { DamageRatio = damage, ClaimsRatio = claims };

            // one risk either claims or not; a claim carries the damage of the risks that claim
            var rngParams = new RandomFuncParams(exposure.LocId, cover.CoverId, exposure.LobId, hazard.EventId, EnumPeril.Quake, "nz", damageParams.Seed);
            if (_randomFunc.RandomDouble(rngParams).v0 >= claims)
                return default(ClaimDamage);
            return new ClaimDamage { DamageRatio = damage / claims, ClaimsRatio = 1f };
        }
    }
}
