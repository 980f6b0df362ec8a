/*
 * Collects per-row validation messages during an import and renders them as a two-part summary.
 * The header gives error and warning counts, and the body gives the skipped rows and a tally per
 * code. Each code's category and text come from ValidatorBase.ValidationCodeLookup.
 * ImporterFileErrors replaces both parts with fixed text for sources that could not be read at
 * all.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Risk.Platform.DbAccess.Import
{
    public class ImporterErrors
    {
        public class ErrorInfo
        {
            public long LineNum { get; set; }
            public ValidatorBase.EnumValidationCodes Type { get; set; }
            public string Message { get; set; }
        }

        public List<ErrorInfo> ErrorList = new List<ErrorInfo>();
        /// <summary>
        /// Errors and warnings are told apart by each code's category in the lookup. For example,
        /// one error and three warnings give "1 Error 3 Warnings". UnrecognisedColumnNames must be
        /// assigned before either summary is read, because Count() on null throws.
        /// </summary>
        public virtual string ValidationSummaryHeader
        {
            get
            {
                var errCount = ErrorList.Count(e => ValidatorBase.ValidationCodeLookup[e.Type].Category == EnumConversionStatus.Error);
                var warnCount = ErrorList.Count(e => ValidatorBase.ValidationCodeLookup[e.Type].Category == EnumConversionStatus.Warning);

                var lbl = string.Empty + errCount;
                lbl += errCount == 1 ? " Error " : " Errors ";
                lbl += warnCount;
                lbl += warnCount == 1 ? " Warning" : " Warnings";
                var unkCols = UnrecognisedColumnNames.Count();
                if (unkCols > 0)
                {
                    lbl += "\r\n" + unkCols + " unrecognised column ";
                    lbl += unkCols == 1 ? "name." : "names.";

                }
                return lbl;
            }
        }

        public virtual string ValidationSummaryBody
        {
            get
            {
                var bld = new StringBuilder();
                if (UnrecognisedColumnNames.Count() > 0)
                    bld.AppendLine("Unkown Columns: " + string.Join(", ", UnrecognisedColumnNames));
                var errorRowCount = ErrorList.Where(e => ValidatorBase.ValidationCodeLookup[e.Type].Category == EnumConversionStatus.Error)
                    .GroupBy(e => e.LineNum).Count();
                bld.Append(errorRowCount);
                if (errorRowCount == 1)
                {
                    bld.AppendLine(" row skipped due to errors")
                        .AppendLine();
                }
                else
                {
                    bld.AppendLine(" rows skipped due to errors")
                        .AppendLine();

                }

                // Codes are listed in enum declaration order, skipping OK and any code with no
                // entries. The count and the code's category choose between Error, Errors, Warning
                // and Warnings.
                foreach (ValidatorBase.EnumValidationCodes errCode in ValidatorBase.EnumValidationCodes.GetValues(typeof(ValidatorBase.EnumValidationCodes)))
                {
                    if (errCode == ValidatorBase.EnumValidationCodes.OK)
                        continue;
                    var cnt = ErrorList.Count(e => e.Type == errCode);
                    if (cnt > 0)
                    {
                        var erWarCat = cnt == 1
                            ? (ValidatorBase.ValidationCodeLookup[errCode].Category == EnumConversionStatus.Error ? " Error"
                               : " Warning")
                            : (ValidatorBase.ValidationCodeLookup[errCode].Category == EnumConversionStatus.Error ? " Errors"
                               : " Warnings");

                        bld.Append(cnt).Append(erWarCat).Append(" of Type ")
                            .AppendLine(ValidatorBase.ValidationCodeLookup[errCode].Summary);
                    }
                }
                return bld.ToString();
            }
        }

        public IEnumerable<string> UnrecognisedColumnNames { get; set; }

        public int RowsInFile { get; set; }

        /// <summary>
        /// The code's Description is used as a format string, with columnName as {0} and p2 as {1}.
        /// </summary>
        public void AddError(long rowNum, ValidatorBase.EnumValidationCodes errCode, string columnName = "", string p2 = "")
        {
            ErrorList.Add(new ErrorInfo()
            {
                LineNum = rowNum,
                Type = errCode,
                Message = string.Format(ValidatorBase.ValidationCodeLookup[errCode].Description, columnName, p2)
            });
        }
    }

    /// <summary>
    /// The overrides read neither ErrorList nor UnrecognisedColumnNames, so both summaries stay
    /// fixed whatever errors are added.
    /// </summary>
    public class ImporterFileErrors : ImporterErrors
    {
        private string _errorInfo;

        public ImporterFileErrors(string errorInfo)
        {
            _errorInfo = errorInfo;
        }

        public override string ValidationSummaryHeader
        {
            get { return "1 Error (" + _errorInfo + ")"; }
        }

        public override string ValidationSummaryBody
        {
            get { return "All rows skipped due to errors"; }
        }
    }
}
