/*
 * Creation inputs and results for structure aggregates and portfolios. Both parameter classes
 * inherit name, base currency and import flag from EntityCreationParams, and add AriSettings and
 * exchange rates or a resolution.
 */
using System.Collections.Generic;
using Risk.Platform.EFModel;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess
{
    public class StructureAggregateCreationParams : EntityCreationParams
    {
        public IEnumerable<decimal> AriSettings { get; set; }
        public IEnumerable<CurrencyRate> ExchangeRates { get; set; }
    }
    
    public class PortfolioCreationParams : EntityCreationParams
    {
        public EnumResolution Resolution { get; set; }
    }

    public class PortfolioCreationResults
    {
        public Portfolio Portfolio { get; set; }
        public IProgressReporter ProgressReporter { get; set; }
    }
}
