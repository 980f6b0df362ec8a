using System;

namespace Risk.Platform.DbAccess.Calculators
{
    internal class CyclAusWindDamage : DamageBase<EventWindHazard>
    {
        protected override ClaimDamage CalculateClaimDamage(EventWindHazard hazard, UniExposure exposure, CalculationParameters damageParams, UniCover cover)
        {
            throw new NotImplementedException();
        }
    }
}
