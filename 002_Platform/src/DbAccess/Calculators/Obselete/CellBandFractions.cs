using System.Collections.Generic;

namespace Risk.Platform.DbAccess.Calculators.Obselete
{
    /// <summary>
    /// A collection of fractions assigned to lat-lon locations
    /// </summary>
    internal struct CellBandFractions {
        /// <summary>
        /// Cell ID that is uniquely identifies the exposure location
        /// (it's really the flattened out 2d x-y coordinate)
        /// </summary>
        public int CellId;
        /// <summary>
        /// Holds all of one cell's fractions in a single list, unlike CellBandChance, which holds
        /// one band per instance.
        /// </summary>
        public List<double> CellFractions;
    }
}
