/*
 * Comparison operators stored as integer codes, with signed ordering codes: greater forms are
 * positive and less forms negative.
 */
using Risk.Platform.DbAccess.Calculators;
using Risk.Platform.Logic;
using static Risk.Platform.DbAccess.Calculators.ML.Comparison;

namespace Risk.Platform.DbAccess.Calculators.ML {
    /// <summary>
    /// Enumerates all comparison operators
    /// </summary>
    public enum Comparison {
        Equal = 0,
        GreaterOrEqual = 1,
        GreaterThan = 2,
        /// <summary>
        /// These mirror the greater codes, so -1 pairs with 1 and -2 with 2.
        /// </summary>
        LessOrEqual = -1,
        LessThan = -2,
        NotEqual = 3,
        IsIn = 4
    }
}
