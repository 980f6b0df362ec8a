/*
 * Wraps System.Random with a stored seed, so ResetRandom can replay the same stream, and derives
 * Gaussian and beta samples from its uniform draws. NextGaussian uses the polar method: each
 * accepted pair yields two deviates, and the second is cached for the next call.
 */
using System;
using System.Collections.Generic;

namespace Risk.Platform.Logic
{
    public class RandomSequence : IRandomSequence
    {
        private System.Random _sequence;

        /// <summary>
        /// Fixed seed used by the parameterless constructor, so every such instance gives the same
        /// stream.
        /// </summary>
        private readonly int _seed = 20100423;

        public RandomSequence()
        {
            ResetRandom();
        }

        public RandomSequence(int seed)
        {
            _seed = seed;
            ResetRandom();
        }

        /// <summary>
        /// Combines the three ints by multiply-and-xor. For eventId 1, sequence 2 and seed 3,
        /// (1*397) xor 2 = 399, and then (399*397) xor 3 = 158400.
        /// </summary>
        public RandomSequence(int eventId, int sequence, int seed)
        {
            var hash = eventId;
            hash = (hash*397) ^ sequence;
            hash = (hash*397) ^ seed;
            _seed = hash;

            ResetRandom();
        }

        public void ResetRandom()
        {
            _sequence = new Random(_seed);
            // Clearing the cached deviate makes a reset replay exactly the same Gaussian values.
            _hasDeviate = false;
        }
        public double NextDouble()
        {
            return _sequence.NextDouble();
        }

        private bool _hasDeviate;
        private double _storedDeviate;

        public double NextGaussian(double mu = 0, double sigma = 1)
        {
            if (sigma <= 0)
                throw new ArgumentOutOfRangeException("sigma", "Must be greater than zero.");

            // The cached deviate is stored unscaled, so it takes this call's mu and sigma rather
            // than those of the call that drew it.
            if (_hasDeviate)
            {
                _hasDeviate = false;
                return _storedDeviate*sigma + mu;
            }

            double v1, v2, rSquared;
            do
            {
                // two random values between -1.0 and 1.0
                v1 = 2*_sequence.NextDouble() - 1;
                v2 = 2*_sequence.NextDouble() - 1;
                rSquared = v1*v1 + v2*v2;
                // ensure within the unit circle
            } while (rSquared >= 1 || rSquared == 0);

            // calculate polar tranformation for each deviate
            var polar = Math.Sqrt(-2*Math.Log(rSquared)/rSquared);
            // store first deviate
            _storedDeviate = v2*polar;
            _hasDeviate = true;
            // return second deviate
            return v1*polar*sigma + mu;
        }

        /// <summary>
        /// The alpha-th smallest of alpha+beta-1 uniform draws follows Beta(alpha, beta). For alpha
        /// 2 and beta 3 it draws four values and returns the second smallest. Both arguments must
        /// be at least 1, or the index falls outside the list.
        /// </summary>
        public double NextBeta(int alpha, int beta)
        {
            var samples = new List<double>();

            for (var i = 0; i < alpha + beta - 1; i++)
                samples.Add(_sequence.NextDouble());

            samples.Sort();

            return samples[alpha - 1];
        }
    }
}
