/*
 * Draws one random claim damage for a single exposure from the shared random sequence. It samples
 * a claims level and a loss severity for the pre and post phases, blends them by PrePostRatio and
 * scales the result by Fraction. Each helper takes its values from the same sampler in a fixed
 * order, so the same seed gives the same damage.
 */
using System;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Calculators
{
	internal class CyclAusSampler
	{
		internal static ClaimDamage SampleDamageLoss(IRandomSequence sampler, AuWsDamage damage, bool individualRiskMode)
		{
			double claimsPre = CyclAusSampler.Sample(sampler, damage.ClaimsPre);
			double lossPre;
			if (!individualRiskMode)
			{
				// In aggregate mode the loss is the claims level times the sampled severity.
				lossPre = claimsPre * CyclAusSampler.SampleLoss(sampler, damage.Pre, damage.IsBusinessInterruption);
			}
			else
			{
				// In individual risk mode claimsPre acts as a probability: a uniform draw above it
				// gives zero loss, otherwise the full severity, e.g. claimsPre 0.2 and a draw of
				// 0.5 gives 0.0.
				lossPre = ((sampler.NextDouble() > claimsPre) ? 0.0 : CyclAusSampler.SampleLoss(sampler, damage.Pre, damage.IsBusinessInterruption));
			}
			double claimsPost = CyclAusSampler.Sample(sampler, damage.ClaimsPost);
			double lossPost;
			if (!individualRiskMode)
			{
				lossPost = claimsPost * CyclAusSampler.SampleLoss(sampler, damage.Post, damage.IsBusinessInterruption);
			}
			else
			{
				lossPost = ((sampler.NextDouble() > claimsPost) ? 0.0 : CyclAusSampler.SampleLoss(sampler, damage.Post, damage.IsBusinessInterruption));
			}
			float prePostRatio = damage.PrePostRatio;
			// Linear blend of the two phases, e.g. PrePostRatio 0.25, lossPre 0.4, lossPost 0.8
			// gives 0.1 + 0.6 = 0.7.
			double damageRatio = lossPre * prePostRatio + lossPost * (1f - prePostRatio);
			double claimsRatio = claimsPre * prePostRatio + claimsPost * (1f - prePostRatio);
			return new ClaimDamage
			{
				DamageRatio = (float)(damageRatio * damage.Fraction),
				ClaimsRatio = (float)(claimsRatio * damage.Fraction)
			};
		}

		private static double SampleLoss(IRandomSequence sampler, AuWsDistribution dist, bool isBusinessInterruption)
		{
			if (isBusinessInterruption)
			{
				// Business interruption ignores Mean, Mu and Sigma and draws uniformly between the
				// limits, e.g. limits 0.1 and 0.5 with a draw of 0.5 give 0.3.
				return dist.LowerLim + sampler.NextDouble() * (dist.UpperLim - dist.LowerLim);
			}
			return CyclAusSampler.Sample(sampler, dist);
		}

		private static double Sample(IRandomSequence sampler, AuWsDistribution dist)
		{
			// This first draw only acts as a cut against the limits: below LowerLim gives 0, above
			// UpperLim gives 1; otherwise the value comes from later draws.
			double uniform = sampler.NextDouble();
			if (uniform < dist.LowerLim)
			{
				return 0.0;
			}
			if (uniform > dist.UpperLim)
			{
				return 1.0;
			}
			if (dist.Mean <= 0f)
			{
				return 0.0;
			}
			if (dist.Mean > 0.7)
			{
				// Each band below redraws until the result is in range, using more values from the
				// sampler, with no cap on the number of tries.
				double highResult;
				do
				{
					highResult = 1.0 - Math.Exp(sampler.NextGaussian(dist.Mu, dist.Sigma));
				}
				while (highResult < 0.0);
				return highResult;
			}
			if (dist.Mean > 0.5)
			{
				double upperMidResult;
				do
				{
					double tau = sampler.NextGaussian(dist.Mu, dist.Sigma);
					// The band above 0.5 mirrors the 0.3 to 0.5 band by transforming 1 - Mean and
					// flipping the result.
					upperMidResult = 1.0 - CyclAusSampler.ManipulateSample(1f - dist.Mean, tau, dist.NoBeta);
				}
				while (upperMidResult < 0.0 || upperMidResult > 1.0 || double.IsNaN(upperMidResult));
				return upperMidResult;
			}
			if (dist.Mean > 0.3)
			{
				double lowerMidResult;
				do
				{
					double tau = sampler.NextGaussian(dist.Mu, dist.Sigma);
					lowerMidResult = CyclAusSampler.ManipulateSample(dist.Mean, tau, dist.NoBeta);
				}
				while (lowerMidResult > 1.0 || lowerMidResult < 0.0 || double.IsNaN(lowerMidResult));
				return lowerMidResult;
			}
			double lowResult;
			do
			{
				lowResult = Math.Exp(sampler.NextGaussian(dist.Mu, dist.Sigma));
			}
			while (lowResult > 1.0);
			return lowResult;
		}

		private static double ManipulateSample(double mean, double tau, bool noBeta)
		{
			// Math.Pow of a negative tau to a non-integer power gives NaN, which the calling loops
			// reject and redraw.
			double exponent = -1.583 * Math.Log(mean) - 0.095;
			double x = 2.05 - 2.05 * tau;
			if (noBeta)
			{
				return Math.Pow(tau, exponent);
			}
			return Math.Pow(tau, Math.Pow(exponent, x));
		}
	}
}
