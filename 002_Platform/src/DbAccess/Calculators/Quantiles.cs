using System.Collections.Generic;

namespace Risk.Platform.DbAccess.Calculators {
    /// <summary>
    /// Damage quantiles
    /// </summary>
    internal struct Quantiles {
        /// <summary>
        /// The list is null until assigned, as with any struct field of reference type.
        /// </summary>
        public List<float> Damage;
    }
}
