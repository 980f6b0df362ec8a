using System;

namespace Risk.Platform.DbAccess.Calculators
{
    internal class FloodAusWaterDamage : DamageBase<EventDepthHazard>
    {
        protected override ClaimDamage CalculateClaimDamage(EventDepthHazard hazard, UniExposure exposure, CalculationParameters damageParams, UniCover cover)
        {
            throw new NotImplementedException();
        }
    }
}
