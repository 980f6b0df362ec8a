/*
 * Plain result records: AalId pairs an Aal decimal with a string id, and PortfolioSummary holds
 * exposure and location counts with sum-insured statistics.
 */
using NLog;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.DbAccess.Import;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Accessors
{
    public class AalId
    {
        public decimal Aal { get; set; }
        public string Id { get; set; }
    }
    /// <summary>
    /// Each instance covers one model, resolution and line of business, and InScope flags whether
    /// it counts.
    /// </summary>
    public class PortfolioSummary
    {
        public string ModelName { get; set; }

        public EnumResolution Resolution { get; set; }

        public string LineOfBusiness { get; set; }

        public int NumExposures { get; set; }

        public int NumLocations { get; set; }

        public bool InScope { get; set; }

        public decimal TotalSumInsured { get; set; }

        public decimal FracSumInsured { get; set; }

        public decimal AverageSumInsured { get; set; }

        public decimal MaxSumInsured { get; set; }

        public decimal StandardDeviation { get; set; }
    }
}
