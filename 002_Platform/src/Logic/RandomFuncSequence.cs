/*
 * Each call to the random function yields a pair; the first value is returned, and the second is
 * cached for the next call. The uniform and Gaussian caches are separate but share the Draw
 * counter, so the numbers depend on the call order as well as on the parameters.
 */
using System;
using System.Collections.Generic;

namespace Risk.Platform.Logic
{
    /// <summary>
    /// A deterministic sequence of random numbers drawn block by block from the loss model's random function
    /// </summary>
    internal class RandomFuncSequence : IRandomSequence
    {
        private readonly ILossModelRandomFunc _randomFunc;
        private readonly RandomFuncParams _params;
        private double? _storedDouble;
        private double? _storedDeviate;

        public RandomFuncSequence(ILossModelRandomFunc randomFunc, RandomFuncParams randomFuncParams)
        {
            _randomFunc = randomFunc;
            // Cloned so that advancing Draw here leaves the caller's parameters untouched.
            _params = randomFuncParams.Clone();
        }

        public double NextDouble()
        {
            if (_storedDouble.HasValue)
            {
                var stored = _storedDouble.Value;
                _storedDouble = null;
                return stored;
            }
            var pair = _randomFunc.RandomDouble(_params);
            // Moving Draw on makes the next block differ from this one.
            _params.Draw++;
            _storedDouble = pair.v1;
            return pair.v0;
        }

        public double NextGaussian(double mu = 0, double sigma = 1)
        {
            if (sigma <= 0)
                throw new ArgumentOutOfRangeException("sigma", "Must be greater than zero.");

            if (_storedDeviate.HasValue)
            {
                var stored = _storedDeviate.Value;
                _storedDeviate = null;
                // The cached value is a standard-normal deviate, scaled with this call's mu and
                // sigma, not the ones of the call that produced it.
                return stored * sigma + mu;
            }
            var pair = _randomFunc.RandomGaussian(_params);
            _params.Draw++;
            _storedDeviate = pair.v1;
            return pair.v0 * sigma + mu;
        }

        public double NextBeta(int alpha, int beta)
        {
            var samples = new List<double>();

            // The alpha-th smallest of alpha+beta-1 uniforms is Beta(alpha, beta) distributed; for
            // alpha 2 and beta 3, four draws are taken and the second smallest is returned. An
            // alpha below 1 makes the index invalid.
            for (var i = 0; i < alpha + beta - 1; i++)
                samples.Add(NextDouble());

            samples.Sort();

            return samples[alpha - 1];
        }
    }
}
