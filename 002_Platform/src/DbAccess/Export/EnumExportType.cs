/*
 * Plain named values with no explicit numbers, so each member's integer is its position from zero,
 * and inserting or reordering members shifts the values of those after it.
 */
namespace Risk.Platform.DbAccess.Export
{
    /// <summary>
    /// The kinds of export
    /// </summary>
    public enum EnumExportType
    {
        PortfolioRows,
        ResultEventRows,
        ResultSqlQuery,
        AggregateResultSqlQuery,
        AggregateResultRows,
        StructureAggregateResultRows,
        StructureAggregateSqlQuery,
        AalResultRows,
        AnnualsResultRows,
        ExportReportExcel,
        ExportPortfolioExcel,
        ExportPortfolioPackExcel,
        ExportImporterErrors,
        RegionalResultRows,
        StructureAalResultRows,
        AggregateAalResultRows
    }
}
