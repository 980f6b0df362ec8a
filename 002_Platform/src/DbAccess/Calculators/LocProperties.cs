using System.Collections.Generic;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Calculators {
    /// <summary>
    /// Wind region and pre/post ratios of a location
    /// </summary>
    internal struct LocProperties {
        public byte WindRegion;
        /// <summary>
        /// Ratios keyed by line of business, which includes EnumLineOfBusiness.All.
        /// </summary>
        public IDictionary<EnumLineOfBusiness, float> PrePostRatio;
    }
}
