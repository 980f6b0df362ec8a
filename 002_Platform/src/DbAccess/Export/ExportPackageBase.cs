/*
 * Holds the title, resolution, country, currency, colour and version settings that both export
 * packages below inherit; it has no behaviour, only settable properties.
 */
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Export
{
    /// <summary>
    /// Base container for Excel Export packet
    /// </summary>
    public class ExportPackageBase
    {
        public string Title { get; set; }
        public EnumResolution Resolution { get; set; }
        public string CountryCode { get; set; }
        public string TitleColor { get; set; }
        public string TitleCellColor { get; set; }
        public string WorkbenchVersionInfo { get; set; }
        public string BaseCurrency { get; set; }
    }
}
