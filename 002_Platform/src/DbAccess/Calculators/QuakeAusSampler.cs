/*
 * Turns a uniform sample into a damage ratio by interpolating between neighbouring quantiles.
 */
namespace Risk.Platform.DbAccess.Calculators
{
	internal class QuakeAusSampler
	{
		public static float SampleDamageLoss(double sample, bool individualRiskMode, Quantiles damageDist)
		{
			// The sample must lie in [0,1) so upperIndex stays within q0..q20; e.g. 0.37 gives
			// indices 7 and 8 and returns D7 + 0.4·(D8 − D7).
			var lowerIndex = (int) (sample*QuakeAusCalculator.NumQuantiles);
			var upperIndex = lowerIndex + 1;
			var lowerBound = lowerIndex/(float) QuakeAusCalculator.NumQuantiles;
			var upperBound = upperIndex/(float) QuakeAusCalculator.NumQuantiles;

			var lowerDamageLoss = damageDist.Damage[lowerIndex];
			var upperDamageLoss = damageDist.Damage[upperIndex];
			// Linearly interpolate within this range
			return lowerDamageLoss + ((float) sample - lowerBound)*(upperDamageLoss - lowerDamageLoss)/(upperBound - lowerBound);
		}
	}
}
