/*
 * Derives related table names by string edits alone: prefix replacement, resolution suffixes and
 * swapping the "_event_" segment, plus reading the portfolio id from the trailing digits. A name
 * that lacks the expected part comes back unchanged.
 */
using System.Linq;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess
{
    /// <summary>
    /// Names of the tables derived from an exposure, loss or structure table
    /// </summary>
    public static class TableNameConversions
    {
        private const string ExposurePrefix = "u_exposure";
        private const string CoverPrefix = "u_coverage";

        public static string ExposureToCoverTableName(this string exposureTableName)
        {
            // Replace swaps every occurrence, so u_exposure_p12 becomes u_coverage_p12.
            return exposureTableName.Replace(ExposurePrefix, CoverPrefix);
        }

        /// <summary>
        /// The portfolio id in an exposure table name such as u_exposure_p12
        /// </summary>
        public static int ExposureToId(string exposureTableName)
        {
            // Reversing u_exposure_p12 gives "21p_...", the leading digits "21" are reversed back
            // to "12", and that parses to 12; a name with no trailing digits throws
            // FormatException.
            return int.Parse(new string(exposureTableName.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray()));
        }

        public static string ExposureToAggregateTableName(string exposureTableName, EnumResolution resolution)
        {
            // The suffix comes from ResolutionLookup's column name, while the loss summary names
            // below use the lowercased enum name.
            return exposureTableName + "_" + ResolutionLookup.ToDbColumnName(resolution);
        }

        public static string LossToSummaryTableName(string lossTableName, EnumResolution resolution)
        {
            return lossTableName + "_" + resolution.ToString().ToLower();
        }

        public static string StructureLossToSummaryTableName(string structureLossTableName, EnumResolution resolution)
        {
            return structureLossTableName + "_" + resolution.ToString().ToLower();
        }

        public static string StructureEventToAnnualTableName(string structureEventTableName)
        {
            // For example, x_event_y becomes x_annual_y.
            return structureEventTableName.Replace("_event_", "_annual_");
        }

        public static string ReinsuranceEventToStructureTableName(string reinsuranceEventTableName)
        {
            // Drops the "event" segment, so x_event_y becomes x_y.
            return reinsuranceEventTableName.Replace("_event_", "_");
        }
    }
}
