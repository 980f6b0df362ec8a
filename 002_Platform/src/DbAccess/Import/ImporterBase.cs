/*
 * Shared base for importers, holding state the subclasses build on. The constructor takes the job
 * settings, SetConduitService sets the database connection, and subclasses assign the error
 * collector and validator. Progress and status are pushed to every registered reporter whenever
 * they are set. Static helpers turn a header into normalised column names and check them against
 * an expected column set. Subclasses override Import and SetupForInsert. They use the protected
 * helpers to count file rows, bulk-copy batches, build the summary and map exceptions to result
 * statuses.
 */
using Risk.Platform.DbAccess.Accessors;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;
using Risk.Platform.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using NLog;

namespace Risk.Platform.DbAccess.Import
{
    public abstract class ImporterBase
    {
        public static readonly HeaderItem DoNotImport = new HeaderItem() { Header = "**do not import**" };
        public static readonly HeaderItem NoFilter = new HeaderItem() { Header = "(none)" };
        public static readonly HeaderItem FilterColumn = new HeaderItem() { Header = "**filter column**" };
        protected const int ImportBatchSize = 10000;

        private readonly List<IProgressReporter> _progressReporters = new List<IProgressReporter>();
        private int _progress;
        private string _status;

        protected ConduitBase DbConn;
        protected Accessor DbAccessor;
        protected string ImportFilePath;
        protected CancellationTokenSource CancelTokenSrc;
        protected string ImportBaseName;
        protected int FileRowCount;
        protected ImporterErrors ImportErrors;
        protected ValidatorBase Validator;

        protected Dictionary<string, string> ColumnMapping;

        protected static readonly Logger Logger = LogManager.GetLogger("Importer");
        public static char DefaultFieldDelimiter = ',';

        public char FieldDelimiter { get; set; }

        /// <summary>
        /// ImportBaseName is the table name for database jobs and otherwise the file name without
        /// extension, so "imports/site_a.csv" gives "site_a". FieldDelimiter starts at the static
        /// default and can be replaced by the object initializer in Importers.GetImporter.
        /// </summary>
        protected ImporterBase(ImportJobSpec job)
        {
            FieldDelimiter = DefaultFieldDelimiter;
            ImportFilePath = job.ImportFilePath;
            CancelTokenSrc = job.CancelToken;
            ImportBaseName = job.IsDatabaseImport ? job.TableName : Path.GetFileNameWithoutExtension(ImportFilePath);
            ColumnMapping = job.ColumnMapping;
        }

        /// <summary>
        /// Every assignment notifies all reporters, even when the value is unchanged.
        /// </summary>
        public int Progress
        {
            get { return _progress; }
            protected set
            {
                _progress = value;
                foreach (IProgressReporter pr in _progressReporters)
                {
                    pr.ReportProgress(_progress);
                }
            }
        }

        public string Status
        {
            get { return _status; }
            // Every assignment, including += appends, is broadcast to all reporters through
            // RefreshStatus.
            protected set
            {
                _status = value;
                RefreshStatus();
            }
        }

        public IBatcherCallback TreeViewItemCreator { get; set; }
        public string ImportSummary { get; set; }

        protected void RefreshStatus()
        {
            foreach (IProgressReporter pr in _progressReporters)
            {
                pr.ReportStatus(_status);
            }
        }

        public void AddProgressReporter(IProgressReporter newReporter)
        {
            _progressReporters.Add(newReporter);
        }

        /// <summary>
        /// Drops trailing delimiters and removes every character other than ASCII letters, digits,
        /// underscore, space and the delimiter. It then lowercases, splits and trims each part.
        /// With ',', "Id,Parent-Id ,Name,," becomes "Id,Parent-Id ,Name", then "Id,ParentId ,Name",
        /// giving ["id", "parentid", "name"].
        /// </summary>
        public static string[] GetColumns(string header, char delimiter)
        {
            header = header.TrimEnd(delimiter);
            header = Regex.Replace(header, "[^a-zA-Z0-9_" + delimiter + " ]", string.Empty);
            return header.ToLower().Split(delimiter).Select(h => h.Trim()).ToArray();
        }

        /// <summary>
        /// Checks the expected columns in order and returns the first failure. More than one match
        /// gives DuplicateColumn, and no match gives RequiredColumnMissing only for a required
        /// column. Header columns that are not in the expected set are not checked here.
        /// </summary>
        public static EnumInputFormatErrors TestInputFormatErrors(string[] columns, IEnumerable<ColumnItem> colsToTest)
        {
            foreach (var columnItem in colsToTest)
            {
                var colName = columnItem.ColumnId;
                var format = columnItem.InputFormat;
                var thisCount = columns.Count((n => n.Trim() == colName));
                if (thisCount != 1)
                {
                    if (thisCount > 1)
                    {
                        return EnumInputFormatErrors.DuplicateColumn;
                    }
                    if (format.IsRequired)
                    {
                        return EnumInputFormatErrors.RequiredColumnMissing;
                    }
                }
            }

            return EnumInputFormatErrors.Ok;
        }

        /// <summary>
        /// Must run before anything that uses DbConn or DbAccessor, such as InsertExposureRows or
        /// the structure table creation.
        /// </summary>
        public void SetConduitService(ConduitService conduitService)
        {
            DbConn = conduitService.GetConduit();
            DbAccessor = new Accessor(conduitService);
        }

        public virtual ImportCompleteAggregateOutput Import()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Counts every line, header included, then rewinds the underlying stream to the start.
        /// ImportErrors must already be assigned. The message is appended to the current Status
        /// with no separator.
        /// </summary>
        protected void SetFileRowCount(StreamReader fileStream)
        {
            FileRowCount = 0;
            while (fileStream.ReadLine() != null)
            {
                FileRowCount++;
            }
            fileStream.BaseStream.Seek(0, SeekOrigin.Begin);
            ImportErrors.RowsInFile = FileRowCount;
            Status += "Counted " + FileRowCount + " rows in this file";
        }

        protected void InsertExposureRows(string exposureTableName, DataTable dtbExposure)
        {
            // The cast requires DbConn to be a SqlServerConduit; any other conduit type throws
            // InvalidCastException here.
            using (SqlBulkCopy bulkcopy = ((SqlServerConduit)DbConn).GetBulkCopier())
            {
                bulkcopy.DestinationTableName = exposureTableName;
                bulkcopy.WriteToServer(dtbExposure);
                bulkcopy.Close();
            }
        }

        /// <summary>
        /// The text is the valid-row count followed by the error collector's summary header and
        /// body, separated by CRLF line breaks.
        /// </summary>
        protected void SetImportSummary(int noRowsImported)
        {
            ImportSummary = "Imported " + noRowsImported + " valid rows.\r\n"
                            + ImportErrors.ValidationSummaryHeader + "\r\n"
                            + "\r\n" + ImportErrors.ValidationSummaryBody;
        }

        protected void HandleImportGeneralError(ImportCompleteAggregateOutput ret, Exception e)
        {
            // Cancellation raised by a token's ThrowIfCancellationRequested arrives as
            // OperationCanceledException. It is reported as ImportCancelled with its message
            // appended to Status, and it is not logged. Any other exception replaces Status, is
            // logged and gives UnknownException.
            var e1 = e as OperationCanceledException;
            if (e1 != null)
            {
                Status += "Cancel " + e1.Message;
                ret.ErrorInfo = "Import Cancelled.";
                ret.ImportStatus = EnumImportStatus.ImportCancelled;
            }
            else
            {
                Status = "Import General Error : " + e.Message;
                Logger.Error(e, "Import General Error");
                ret.ErrorInfo = Status;
                ret.ImportStatus = EnumImportStatus.UnknownException;
            }
        }

        protected void HandleImportDbError(ImportCompleteAggregateOutput ret, DbException e)
        {
            Status = "Import Database Error : " + e.Message;
            Logger.Error(e, "Import Database Error");
            ret.ErrorInfo = Status;
            ret.ImportStatus = EnumImportStatus.DatabaseError;
        }

        protected abstract EnumImportStatus SetupForInsert(string filterColumn);
    }
}
