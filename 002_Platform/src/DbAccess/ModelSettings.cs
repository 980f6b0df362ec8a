/*
 * Data holders for model settings. Three DataContract classes hold structure-aggregate, result and
 * result-pack settings, and two plain specs describe a result pack to build and a comparison
 * across results, result packs and structure aggregates.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;
using Risk.Platform.EFModel;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess
{
    [DataContract]
    public class StructureAggregateSettings
    {
        [DataMember]
        public IEnumerable<StructureAggregatePlotInfo> AggregatesToPlot { get; set; }
        [DataMember]
        public IEnumerable<decimal> SummaryAris { get; set; }
        [DataMember]
        public bool HasGroundupRetained { get; set; }
        /// <summary>
        /// Maps a string key to a list of resolutions, whereas ResultSettings and
        /// ResultPackSettings each hold a single AalBreakdownResolution.
        /// </summary>
        [DataMember]
        public Dictionary<string, List<EnumResolution>> AalBreakdownResolutions { get; set; }
    }

    [DataContract]
    public class ResultSettings
    {
        [DataMember]
        public EnumResolution AalBreakdownResolution { get; set; }
        [DataMember]
        public IEnumerable<decimal> SummaryAris { get; set; }
    }

    [DataContract]
    public class ResultPackSettings
    {
        /// <summary>
        /// Same members as ResultSettings, kept as a separate type.
        /// </summary>
        [DataMember]
        public EnumResolution AalBreakdownResolution { get; set; }
        [DataMember]
        public IEnumerable<decimal> SummaryAris { get; set; }
    }
    #region Result Pack packaging details

    /// <summary>
    /// Plain class with no DataContract attributes, unlike the settings classes above.
    /// </summary>
    public class ResultPackSpec
    {
        public string Name { get; set; }
        public EnumResultPackBreakdown Breakdown { get; set; }
        public IEnumerable<ResultPart> ResultParts { get; set; }
        public string BaseCurrency { get; set; }
        public IEnumerable<CurrencyRate> CurrencyRates { get; set; }
    }
    #endregion

    #region Compare Results details
    public class ComparisonSpec
    {
        public string Name { get; set; }
        /// <summary>
        /// Three separate lists let results, result packs and structure aggregates be supplied
        /// together in one comparison.
        /// </summary>
        public IEnumerable<Result> Results { get; set; }
        public IEnumerable<ResultPack> ResultPacks { get; set; }
        public IEnumerable<StructureAggregate> StructureAggregates { get; set; }
        public string BaseCurrency { get; set; }
    }
    #endregion
}
