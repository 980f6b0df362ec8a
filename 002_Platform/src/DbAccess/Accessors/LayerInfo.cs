/*
 * Plain holder for one financial layer row: location and aggregation in and out ids, method,
 * filter and filter type as text, a currency, and the money terms.
 */
using System.Data.Common;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;



namespace Risk.Platform.DbAccess.Accessors
{
    public class LayerInfo
    {
        public string LocId { get; set; }
        public string AggInId { get; set; }
        public string AggOutId { get; set; }
        public string Method { get; set; }
        public string Filter { get; set; }
        public string FilterType { get; set; }
        public string Currency { get; set; }
        /// <summary>
        /// Terms are nullable decimals, so a term that is absent stays distinct from a term of
        /// zero.
        /// </summary>
        public decimal? Share { get; set; }
        public decimal? Deductible { get; set; }
        public decimal? PercentDeductible { get; set; }
        public decimal? Excess { get; set; }
        public decimal? Limit { get; set; }
        public decimal? MinimumDeductible { get; set; }
        public decimal? MaximumDeductible { get; set; }
        public decimal? Franchise { get; set; }
    }
}
