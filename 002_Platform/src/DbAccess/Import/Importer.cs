/*
 * Chooses the importer for a job by reading a header and testing it against the structure and
 * exposure column sets. The header is either the first line of a file or the column list of a
 * database table. GetImporter maps the detected type to a concrete ImporterBase subclass and
 * attaches a batcher callback. CountFileTypes and CountTableTypes run the same detection over many
 * sources to tally the types. GuessDelimiterFromHeader and DbTableColumns are the helpers the
 * detection relies on.
 */
using Risk.Platform.Logic;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using NLog;

namespace Risk.Platform.DbAccess.Import
{
    public static class Importers
    {
        private static readonly Logger Logger = LogManager.GetLogger("Importers");

        /// <summary>
        /// Database jobs are classified from the table's column names and file jobs from the file's
        /// first line. Exposure importers get BatcherCallback, while unknown, structure and failed
        /// ones get ParentBatcherCallback. Any other enum value, UserDatabase included, reaches the
        /// default and throws.
        /// </summary>
        public static ImporterBase GetImporter(ImportJobSpec job)
        {
            if (job.IsDatabaseImport)
            {
                // Tables from a foreign user database skip header detection and always go to the
                // existing-tables importer.
                if (job.IsFromForeignUserDb)
                {
                    return new ExistingTablesImporter(job)
                    {
                        TreeViewItemCreator = job.BatcherCallback,
                    };
                }
                switch (DetermineImportTypeFromHeader(job.ForeignConduitService, job.TableName))
                {
                    case EnumImportType.Unknown:
                        return new NullImporter(job)
                        {
                            TreeViewItemCreator = job.ParentBatcherCallback,
                        };
                    case EnumImportType.Portfolio:
                        return new ExposureImporterDb(job)
                        {
                            TreeViewItemCreator = job.BatcherCallback,
                        };
                    case EnumImportType.Structure:
                        return new StructureImporterDb(job)
                        {
                            TreeViewItemCreator = job.ParentBatcherCallback,
                        };
                    case EnumImportType.Fail:
                        return new FailedImporter(job)
                        {
                            TreeViewItemCreator = job.ParentBatcherCallback,
                        };
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            else
            {
                char delimiter;
                // The delimiter guessed from the header is handed to the file importers so they
                // split data rows the same way. The Unknown and Fail importers never read rows and
                // don't receive it.
                switch (DetermineImportTypeFromHeader(job.ImportFilePath, out delimiter))
                {
                    case EnumImportType.Unknown:
                        return new NullImporter(job)
                        {
                            TreeViewItemCreator = job.ParentBatcherCallback
                        };
                    case EnumImportType.Portfolio:
                        return new ExposureImporterFile(job)
                        {
                            TreeViewItemCreator = job.BatcherCallback,
                            FieldDelimiter = delimiter,
                        };
                    case EnumImportType.Structure:
                        return new StructureImporter(job)
                        {
                            TreeViewItemCreator = job.ParentBatcherCallback,
                            FieldDelimiter = delimiter,
                        };
                    case EnumImportType.Fail:
                        return new FailedImporter(job)
                        {
                            TreeViewItemCreator = job.ParentBatcherCallback
                        };
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// The column names are joined with commas, so the comma is the delimiter for both header
        /// checks. Both checks run, and if a header satisfies both, the later exposure check wins
        /// and Portfolio is returned. Exceptions from reading the column list are logged in
        /// DbTableColumns and propagate, so this overload returns only Unknown, Structure or
        /// Portfolio.
        /// </summary>
        private static EnumImportType DetermineImportTypeFromHeader(ConduitService conduiteService, string tableName)
        {
            var retVal = EnumImportType.Unknown;
            var header = string.Join(",", DbTableColumns(conduiteService.GetConduit(), tableName));

            var delimiter = ',';
            if (StructureImporter.CheckHeaderFormat(header, delimiter) == EnumInputFormatErrors.Ok)
            {
                retVal = EnumImportType.Structure;
            }
            if (ExposureImporterBase.CheckHeaderFormat(header, delimiter) == EnumInputFormatErrors.Ok)
            {
                retVal = EnumImportType.Portfolio;
            }

            return retVal;
        }

        public static Dictionary<EnumImportType, int> CountTableTypes(ConduitService conduitService, List<string> tableNames)
        {
            // All four keys are seeded with zero so the increments below never hit a missing key,
            // and callers can read any of them even when no table had that type.
            var tableTypeCounts = new Dictionary<EnumImportType, int>
            {
                {EnumImportType.Unknown, 0 },
                { EnumImportType.Portfolio, 0 },
                { EnumImportType.Structure, 0 },
                {EnumImportType.Fail, 0 }
            };

            // An empty list returns all-zero counts; each table costs one column-list query.
            foreach (var tableName in tableNames)
            {
                var tableImportType = DetermineImportTypeFromHeader(conduitService, tableName);
                switch (tableImportType)
                {
                    case EnumImportType.Unknown:
                        tableTypeCounts[EnumImportType.Unknown]++;
                        break;
                    case EnumImportType.Portfolio:
                        tableTypeCounts[EnumImportType.Portfolio]++;
                        break;
                    case EnumImportType.Structure:
                        tableTypeCounts[EnumImportType.Structure]++;
                        break;
                    case EnumImportType.Fail:
                        tableTypeCounts[EnumImportType.Fail]++;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            return tableTypeCounts;
        }

        /// <summary>
        /// In the detection code, Fail means the file could not be read and Unknown means its
        /// header matched neither column set.
        /// </summary>
        public enum EnumImportType
        {
            Fail,
            Unknown,
            Portfolio,
            Structure,
            UserDatabase
        }

        /// <summary>
        /// The delimiter keeps the default unless the file has a first line, and an empty file
        /// gives Unknown. Opening read-only with FileShare.ReadWrite lets a file still open for
        /// writing elsewhere be inspected. Only IOException and its subclasses, such as file or
        /// directory not found, become a logged Fail; other exceptions propagate.
        /// </summary>
        private static EnumImportType DetermineImportTypeFromHeader(string filePath, out char delimiter)
        {
            var retVal = EnumImportType.Unknown;
            delimiter = ImporterBase.DefaultFieldDelimiter;
            try
            {
                using (var fs = new StreamReader(File.Open(filePath,
                    System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite)))
                {
                    var header = fs.ReadLine();
                    if (header != null)
                    {
                        delimiter = GuessDelimiterFromHeader(header);
                        if (StructureImporter.CheckHeaderFormat(header, delimiter) == EnumInputFormatErrors.Ok)
                        {
                            retVal = EnumImportType.Structure;
                        }
                        // As in the table check, a header passing both tests ends up as Portfolio
                        // because this test runs second.
                        if (ExposureImporterBase.CheckHeaderFormat(header, delimiter) == EnumInputFormatErrors.Ok)
                        {
                            retVal = EnumImportType.Portfolio;
                        }
                    }
                }
            }
            catch (IOException e)
            {
                var errMsg = "Error reading file to find import type";
                Logger.Error(e, errMsg);
                retVal = EnumImportType.Fail;
            }
            return retVal;
        }

        /// <summary>
        /// Same tally as CountTableTypes, but reading the first line of each file; the guessed
        /// delimiter is discarded.
        /// </summary>
        public static Dictionary<EnumImportType, int> CountFileTypes(IEnumerable<string> fileList)
        {
            var fileTypeCounts = new Dictionary<EnumImportType, int>
            {
                {EnumImportType.Unknown, 0 },
                { EnumImportType.Portfolio, 0 },
                { EnumImportType.Structure, 0 },
                {EnumImportType.Fail, 0 }
            };

            foreach (var fileName in fileList)
            {
                char delim;
                var fileImportType = DetermineImportTypeFromHeader(fileName, out delim);
                switch (fileImportType)
                {
                    case EnumImportType.Unknown:
                        fileTypeCounts[EnumImportType.Unknown]++;
                        break;
                    case EnumImportType.Portfolio:
                        fileTypeCounts[EnumImportType.Portfolio]++;
                        break;
                    case EnumImportType.Structure:
                        fileTypeCounts[EnumImportType.Structure]++;
                        break;
                    case EnumImportType.Fail:
                        fileTypeCounts[EnumImportType.Fail]++;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            return fileTypeCounts;
        }

        /// <summary>
        /// A tab is chosen only when tabs strictly outnumber commas, and a tie, including a header
        /// with neither, gives a comma. For example, "id\tname\tvalue,x" has 2 tabs and 1 comma and
        /// yields tab, while "a\tb,c" has 1 of each and yields comma.
        /// </summary>
        public static char GuessDelimiterFromHeader(string header)
        {
            var commaCount = header.ToCharArray().Count(c => c == ',');
            var tabCount = header.ToCharArray().Count(c => c == '\t');

            return tabCount > commaCount ? '\t' : ',';
        }

        /// <summary>
        /// Returns the table's column names in declared order, taken from
        /// information_schema.columns with the name passed as a parameter. A table with no matching
        /// rows gives an empty list rather than an error. Any exception is logged with the table
        /// name and rethrown.
        /// </summary>
        public static List<string> DbTableColumns(ConduitBase conduit, string tableName)
        {
            var sqlGetHeaderRow = "select * from information_schema.columns where table_name = @tableName order by ordinal_position";
            var colheaderFieldList = new List<string>();
            try
            {
                using (var sqlColumnHeader = conduit.GetCommand(sqlGetHeaderRow))
                {
                    var tableNameParam = sqlColumnHeader.CreateParameter();
                    tableNameParam.ParameterName = "@tableName";
                    // A null name is sent as DBNull.Value because ADO.NET treats a parameter whose
                    // Value is null as having no value supplied.
                    tableNameParam.Value = (object)tableName ?? DBNull.Value;
                    sqlColumnHeader.Parameters.Add(tableNameParam);
                    using (DbDataReader SqlColHeaderReader = sqlColumnHeader.ExecuteReader())
                    {
                        while (SqlColHeaderReader.Read())
                        {
                            colheaderFieldList.Add(Convert.ToString(SqlColHeaderReader["COLUMN_NAME"]));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Can't read column list because Db table: "+ tableName + " is inaccessible");
                throw;
            }
            return colheaderFieldList;
        }

    }
}
