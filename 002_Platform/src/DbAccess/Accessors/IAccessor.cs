using System.Collections.Generic;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Accessors
{
    /// <summary>
    /// Provides methods to calculate Total Annual Probability of an Exceedance (PaE) &
    /// Aggregate Exceedance Probability (AEP) from flood output (event loss table). 
    /// </summary>
    public interface IAccessor
    {
        /// <summary>
        /// The table name and resultId are passed separately, so the caller must supply the event
        /// loss table that belongs to that result.
        /// </summary>
        IEnumerable<PerilGraphDatum> GetPerilGraphData(string eventLossTableName, int numYears, int resultId);

    }
}
