/*
 * Carries one fire event's match to an exposure and its loss-factor quantiles.
 */
namespace Risk.Platform.DbAccess.Calculators
{
    internal class EventFireHazard : EventHazardBase
    {
        public int FireId;
        public bool ExposureInBurnArea;
        public float[] FactorQuantiles;
    }
}
