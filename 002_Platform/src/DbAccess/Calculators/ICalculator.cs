using System.Threading;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Calculators {
    /// <summary>
    /// A calculation that can be started and reports its progress
    /// </summary>
    public interface ICalculator {
        /// <summary>
        /// Cancellation arrives through the token; set ProgressReporter before Start if progress
        /// should be reported.
        /// </summary>
        CalculationCompleteOutput Start(CancellationToken cancelToken);

        IProgressReporter ProgressReporter { get; set; }
    }
}
