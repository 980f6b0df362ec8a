/*
 * Describes one imported portfolio: its exposure table, import state and timing, and base
 * currency. It links to an optional pack and to the results computed from it.
 */
using System;
using System.Collections.Generic;

namespace Risk.Platform.EFModel
{
    public partial class Portfolio
    {
        public Portfolio()
        {
            // Results starts as an empty set so new results can be added at once, though a caller
            // can still assign null through the setter.
            Results = new HashSet<Result>();
        }

        public int Id { get; set; }
        public string Tag { get; set; }
        public string ExposureTableName { get; set; }
        public DateTime Date { get; set; }
        public int? ImportDuration { get; set; }
        public int StateId { get; set; }
        public string Label { get; set; }
        public string Note { get; set; }
        public string DbConnectionString { get; set; }
        public long? NoRows { get; set; }
        public int Version { get; set; }
        public int? PortfolioPackId { get; set; }
        public int ResolutionId { get; set; }
        public string BaseCurrency { get; set; }
        public bool HasUniqueLocs { get; set; }

        public virtual PortfolioPack PortfolioPack { get; set; }
        public virtual ICollection<Result> Results { get; set; }
    }
}
