/*
 * Builds the result for a source whose header matched no known column set. Import reads nothing
 * and returns UnkownFile status with a fixed message, fixed summaries from ImporterFileErrors and
 * the job's path and base name. SetupForInsert throws NotSupportedException.
 */
using Risk.Platform.Logic;
using Risk.Platform.Model;
using System;
using System.Data.Common;

namespace Risk.Platform.DbAccess.Import
{
    class NullImporter : ImporterBase
    {
        public NullImporter(ImportJobSpec job) : base(job)
        {
        }

        public override ImportCompleteAggregateOutput Import()
        {
            var ret = new ImportCompleteAggregateOutput
            {
                ImportStatus = EnumImportStatus.UnkownFile,
                ErrorInfo = "The file type could not be determined from the header.",
            };

            ImportErrors = new ImporterFileErrors(ret.ErrorInfo);
            ret.ErrorRows = ImportErrors;
            ret.ImportStatus = EnumImportStatus.UnkownFile;
            ret.ImportBaseName = ImportBaseName;
            ret.ImportFilePath = ImportFilePath;

            return ret;
        }

        protected override EnumImportStatus SetupForInsert(string filterColumn)
        {
            throw new System.NotSupportedException();
        }

    }
}
