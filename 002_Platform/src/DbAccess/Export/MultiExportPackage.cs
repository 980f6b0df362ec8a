/*
 * Gathers the inputs for a multi-result export on top of the inherited base settings: the EF
 * result and pack, graph and annual series, summary data, AAL figures, chart limits, aggregate and
 * event-set descriptors, structure ARI tables, and grid and formatting switches. It holds no
 * logic; callers set the properties before the object is used.
 */
using System.Collections.Generic;
using Risk.Platform.DbAccess.Accessors;
using Risk.Platform.EFModel;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Export
{
    /// <summary>
    /// Export operation input
    /// </summary>
    public class MultiExportPackage : ExportPackageBase
    {
        public EnumPeril PerilType { get; set; }
        public Result EFResult { get; set; }
        public ResultPack EFResultPack { get; set; }
        public IEnumerable<IList<PerilGraphDatum>> GraphDataList { get; set; }
        public string GraphTitle { get; set; }
        public IList<string> SeriesNames { get; set; }
        public string Scaling { get; set; }
        public int SimulationYears { get; set; }
        public string Notes { get; set; }
        public decimal Aal { get; set; }
        public IEnumerable<PerilGraphDatum> SummaryData { get; set; }
        public string EventTableName { get; set; }
        public string LossTableName { get; set; }
        /// <summary>
        /// These chart limits are doubles, while Aal and the ARI tables hold decimals, so values
        /// mixed between them need converting.
        /// </summary>
        public double ChartMaxAri { get; set; }
        public double ChartMaxLoss { get; set; }
        public double ChartAnnualMaxLoss { get; set; }
        public bool IsAggregate { get; set; }
        public IEnumerable<ResultPartDescriptor> AggregateInfo { get; set; }
        public IEnumerable<EventSetDescriptor> EventSetInfo { get; set; }
        public IEnumerable<AggregateAalInfo> AggregateAalInfos { get; set; }
        public IEnumerable<AalId> SummaryAals { get; set; }
        public string ModeText { get; set; }
        /// <summary>
        /// The nested lists form a two-dimensional table of decimals; its headers are kept
        /// separately in StructureAriSummaryHeaders as plain strings.
        /// </summary>
        public List<List<decimal>> StructureAriSummaries { get; set; }

        public List<string> StructureAriSummaryHeaders { get; set; }

        public List<string> SelectedAggIds { get; set; }

        public IEnumerable<IList<PerilGraphDatum>> AnnualsDataList { get; set; }

        public IEnumerable<PerilGraphDatum> AepSummaryData { get; set; }

        /// <summary>
        /// This is declared as an IList, unlike AepSummaryData, so it supports indexing and Count
        /// directly.
        /// </summary>
        public IList<PerilGraphDatum> OepSummaryData { get; set; }

        public string EvenSetId { get; set; }
        public List<List<decimal>> StructureOccurenceAriSummaries { get; set; }
        public List<List<decimal>> StructureAnnualAriSummaries { get; set; }
        public bool FormatExcelValues { get; set; }
        public bool AriGridMajor { get; set; }
        public bool AriGridMinor { get; set; }
        public bool LossGridMajor { get; set; }
        public bool LossGridMinor { get; set; }
        public bool IncludeStructureGroundupRetained { get; set; }
    }
}
