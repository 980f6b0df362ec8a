/*
 * Bundles a portfolio export's inputs on top of the base settings: summary, accounted and excluded
 * PortfolioSummary sequences, member summaries, the exposure table name and the filters.
 */
using Risk.Platform.DbAccess.Accessors;
using Risk.Platform.Logic;
using System.Collections.Generic;

namespace Risk.Platform.DbAccess.Export
{
    public class PortfolioExportPackage : ExportPackageBase
    {
        public IEnumerable<PortfolioSummary> SummaryInfo { get; set; }

        public IEnumerable<PortfolioSummary> AccountedInfo { get; set; }

        public IEnumerable<PortfolioSummary> ExcludedInfo { get; set; }

        public IEnumerable<MemberSummary> PackMemberInfo { get; set; }

        public string ExposureTableName { get; set; }

        public ExposureFilterParams Filters { get; set; }

    }
}
