/*
 * Describes one deletion job for Deleter: the kind of derived tables, the table name, and, for
 * result or structure-aggregate tables, the summary resolutions to delete.
 */
using System.Collections.Generic;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess
{
    public class DeleteJobSpec
    {
        public EnumDerivativeTableType TableType { get; set; }
        public string TableName { get; set; }
        public string TagName { get; set; }
        public IProgressActions NotificationObject { get; set; }
        public EnumResolution Resolution { get; set; }
        public EnumPeril Peril { get; set; }
        public List<EnumResolution> SummariesToDelete { get; set; }
    }
}
