/*
 * Builds the result for an import whose source could not be opened. Import reads nothing and
 * returns a CannotOpen result with the job's path and base name, and its error rows come from
 * ImporterFileErrors. SetupForInsert throws NotSupportedException.
 */
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Import
{
    internal class FailedImporter : ImporterBase
    {

        public FailedImporter(ImportJobSpec job) : base(job)
        {
        }

        public override ImportCompleteAggregateOutput Import()
        {
            var ret = new ImportCompleteAggregateOutput
            {
                ErrorInfo = "The file could not be accessed.",
            };
            // The fixed one-error summary comes from the ImporterFileErrors overrides, so its
            // ErrorList stays empty.
            ImportErrors = new ImporterFileErrors(ret.ErrorInfo);
            ret.ErrorRows = ImportErrors;
            ret.ImportStatus = EnumImportStatus.CannotOpen;
            ret.ImportFilePath = ImportFilePath;
            ret.ImportBaseName = ImportBaseName;
            return ret;
        }

        protected override EnumImportStatus SetupForInsert(string filterColumn)
        {
            throw new System.NotSupportedException();
        }
    }
}
