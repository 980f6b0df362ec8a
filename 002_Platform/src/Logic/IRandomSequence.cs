/*
 * Declares random sources: a plain sequence of uniform, Gaussian and beta draws, and loss-model
 * functions returning value pairs.
 */
namespace Risk.Platform.Logic {
    public interface IRandomSequence {
        double NextDouble();
        /// <summary>
        /// With no arguments this draws from a standard normal: mean 0, sigma 1.
        /// </summary>
        double NextGaussian(double mu = 0.0, double sigma = 1.0);
        double NextBeta(int alpha, int beta);
    }

    /// <summary>
    /// Random functions specific to the loss-model
    /// </summary>
    internal interface ILossModelRandomFunc {
        DoublePair RandomDouble(RandomFuncParams randomFuncParams);
        DoublePair RandomGaussian(RandomFuncParams randomFuncParams, double mu = 0.0, double sigma = 1.0);
    }
}
