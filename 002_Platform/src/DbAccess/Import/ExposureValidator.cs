/*
 * Validates imported exposure rows against location and insured-value rules. CheckAndSetColumns
 * reads the header once and fills ColumnOrdering and MaxColumnIndex, so it must run before
 * ValidateRow. ValidateRow then handles each raw row in turn. It picks a location resolution and
 * country, and routes the row to a store keyed by filter value, resolution and country. It parses
 * the remaining columns and applies the shared static rule list for that country. A separate
 * database pass moves rows whose locations cannot be resolved out of the exposure table into an
 * unknown-location table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GeoCoordinatePortable;
using Risk.Platform.DbAccess;
using Risk.Platform.DbAccess.Accessors;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Import
{
    /// <summary>
    /// Errors are collected in the ImportErrors object passed to the base constructor, so one
    /// instance accumulates errors for a whole import.
    /// </summary>
    public class ExposureValidator : ValidatorBase
    {
        private readonly Accessor _dbAccess;
        /// <summary>
        /// Static and filled once by the static constructor, so every validator instance shares the
        /// same rules.
        /// </summary>
        protected static readonly List<ValidationRule> Rules = new List<ValidationRule>();
        /// <summary>
        /// Output error columns that are accepted in an input header without being reported as
        /// unknown.
        /// </summary>
        public static readonly List<string> ErrorHeaders = new List<string> { "error_codes", "error_messages" };
        /// <summary>
        /// Stays null when no filter column was requested or the requested one is missing from the
        /// header.
        /// </summary>
        private string _filterColumn;
        private readonly Crypt _crypt;

        private const int DisaggreagtionRiskLimit = 1000;
        /// <summary>
        /// Address keys longer than this are cut, e.g. a 20-character key keeps its first 15
        /// characters.
        /// </summary>
        private const int MaxGnafLength = 15;
        /// <summary>
        /// Longitude boundary between au and nz for points with non-positive latitude; exactly 160
        /// counts as au.
        /// </summary>
        private static readonly decimal AusNzLongitudeSplit = (decimal)160.0;

        public ExposureValidator(Accessor dbAccess, ImporterErrors importErrors)
            : base(importErrors)
        {
            _dbAccess = dbAccess;
            _crypt = new Crypt();
        }

        /// <summary>
        /// Each rule pairs a condition over one set of typed row values with a test over another, a
        /// failure code and the countries it applies to. Comparisons use C# lifted nullable
        /// operators, so any comparison with an empty value is false, except != which is true.
        /// </summary>
        static ExposureValidator()
        {


            // The explicit HasValue check is needed because an empty value compared with == 0 is
            // false.
            Rules.Add(new ValidationRule<string, decimal?>
            { // bi > 0 in residential
                IfExpr = s => s["line_of_business"].Equals("Residential", StringComparison.InvariantCultureIgnoreCase),
                TestExpr = d => d["business_interruption_sum_insured"] == (decimal)0 || !d["business_interruption_sum_insured"].HasValue,
                FailedTestResult = EnumValidationCodes.NonZeroResidentialBi,
                UsedInCountries = new List<string> { "au", "jp", "nz" },
            });

            // Because null != 0 is true, an empty building, contents or motor value counts as
            // non-zero here. An empty building with zero contents and zero motor passes.
            Rules.Add(new ValidationRule<string, decimal?>
            { // building , and contents > 0 in residential
                IfExpr = s => s["line_of_business"].Equals("Residential", StringComparison.InvariantCultureIgnoreCase),
                TestExpr =
                    d =>
                       d["building_sum_insured"] != (decimal)0 || d["contents_sum_insured"] != (decimal)0 || d["motor_sum_insured"] != (decimal)0,
                FailedTestResult = EnumValidationCodes.TrivialRow,
                UsedInCountries = new List<string> { "au", "jp", "nz" },
            });

            Rules.Add(new ValidationRule<string, decimal?>
            { // building and contents cannot be 0 in comm/ind
                IfExpr = s => s["line_of_business"].Equals("Commercial", StringComparison.InvariantCultureIgnoreCase) || s["line_of_business"].Equals("Industrial", StringComparison.InvariantCultureIgnoreCase),
                TestExpr =
                    d =>
                       d["building_sum_insured"] != (decimal)0 || d["contents_sum_insured"] != (decimal)0 || d["business_interruption_sum_insured"] != (decimal)0 || d["motor_sum_insured"] != (decimal)0,
                FailedTestResult = EnumValidationCodes.TrivialRow,
                UsedInCountries = new List<string> { "au", "jp", "nz" },
            });

            // An empty building or contents value fails this test, e.g. motor 500 with building
            // empty gives InvalidMotor.
            Rules.Add(new ValidationRule<decimal?, decimal?>
            { // if motor is used, bui and con must be 0
                IfExpr = d => d["motor_sum_insured"] > (decimal)0,
                TestExpr = d => (d["building_sum_insured"] == (decimal)0) && (d["contents_sum_insured"] == (decimal)0),
                FailedTestResult = EnumValidationCodes.InvalidMotor,
                UsedInCountries = new List<string> { "au", "jp", "nz" },
            });

            // Unlike the rule above, an empty motor value is accepted alongside building or
            // contents.
            Rules.Add(new ValidationRule<decimal?, decimal?>
            { // if bui or con is used, motor must be 0 or empty
                IfExpr = d => d["building_sum_insured"] > (decimal)0 || d["contents_sum_insured"] > (decimal)0,
                TestExpr = d => d["motor_sum_insured"] == (decimal)0 || d["motor_sum_insured"] == null,
                FailedTestResult = EnumValidationCodes.InvalidBuildingContents,
                UsedInCountries = new List<string> { "au", "jp", "nz" },
            });

            // A supplied limit must be strictly positive, so 0 or a negative value gives
            // ZeroLimit. The same pattern repeats for each peril with different country lists.
            Rules.Add(new ValidationRule<decimal?, decimal?>
            {
                IfExpr = d => d["flood_limit"] != null,
                TestExpr = d => d["flood_limit"] > (decimal)0,
                FailedTestResult = EnumValidationCodes.ZeroLimit,
                UsedInCountries = new List<string> { "au" },
            });

            Rules.Add(new ValidationRule<decimal?, decimal?>
            {
                IfExpr = d => d["hail_limit"] != null,
                TestExpr = d => d["hail_limit"] > (decimal)0,
                FailedTestResult = EnumValidationCodes.ZeroLimit,
                UsedInCountries = new List<string> { "au" },
            });

            Rules.Add(new ValidationRule<decimal?, decimal?>
            {
                IfExpr = d => d["bushfire_limit"] != null,
                TestExpr = d => d["bushfire_limit"] > (decimal)0,
                FailedTestResult = EnumValidationCodes.ZeroLimit,
                UsedInCountries = new List<string> { "au" },
            });

            Rules.Add(new ValidationRule<decimal?, decimal?>
            {
                IfExpr = d => d["quake_limit"] != null,
                TestExpr = d => d["quake_limit"] > (decimal)0,
                FailedTestResult = EnumValidationCodes.ZeroLimit,
                UsedInCountries = new List<string> { "au", "jp", "nz" },
            });

            Rules.Add(new ValidationRule<decimal?, decimal?>
            {
                IfExpr = d => d["cyclone_limit"] != null,
                TestExpr = d => d["cyclone_limit"] > (decimal)0,
                FailedTestResult = EnumValidationCodes.ZeroLimit,
                UsedInCountries = new List<string> { "au" },
            });

            Rules.Add(new ValidationRule<decimal?, decimal?>
            {
                IfExpr = d => d["volcano_limit"] != null,
                TestExpr = d => d["volcano_limit"] > (decimal)0,
                FailedTestResult = EnumValidationCodes.ZeroLimit,
                UsedInCountries = new List<string> { "jp", "nz" },
            });

            // Passes when high_rise is false or empty; only an explicit true fails.
            Rules.Add(new ValidationRule<string, bool?>
            { // industrial cannot be high rise
                IfExpr = s => s["line_of_business"].Equals("Industrial", StringComparison.InvariantCultureIgnoreCase),
                TestExpr = b => b["high_rise"] != true,
                FailedTestResult = EnumValidationCodes.NoIndustrialHighRise,
                UsedInCountries = new List<string> { "au" },
            });

            // Both bounds are inclusive, e.g. 1.0 passes and 1.2 gives DecimalValueOutOfRange.
            Rules.Add(new ValidationRule<decimal?, decimal?>
            { // 0 <= pre_post_ratio <= 1

                IfExpr = d => d["pre_post_ratio"] != null,
                TestExpr = d => d["pre_post_ratio"] >= (decimal)0 && d["pre_post_ratio"] <= (decimal)1.0,
                FailedTestResult = EnumValidationCodes.DecimalValueOutOfRange,
                UsedInCountries = new List<string> { "au", "jp", "nz" },
            });

            // Together with the next rule this makes pre_post_ratio and year_built mutually
            // exclusive. A row with both gets IncompatibleValues from each rule.
            Rules.Add(new ValidationRule<decimal?, int?>
            { // pre_post_ratio excludes year_built
                IfExpr = d => d["pre_post_ratio"] != null,
                TestExpr = i => i["year_built"] == null,
                FailedTestResult = EnumValidationCodes.IncompatibleValues,
                UsedInCountries = new List<string> { "au", "jp", "nz" },
            });

            Rules.Add(new ValidationRule<int?, decimal?>
            { // year_built excludes pre_post_ratio
                IfExpr = i => i["year_built"] != null,
                TestExpr = d => d["pre_post_ratio"] == null,
                FailedTestResult = EnumValidationCodes.IncompatibleValues,
                UsedInCountries = new List<string> { "au", "jp", "nz" },
            });
        }

        /// <summary>
        /// Static header check that needs no instance. Names are trimmed before matching resolution
        /// columns here, unlike in CheckAndSetColumns. A header with no resolution column returns
        /// ResolutionColumnError before any other column checks.
        /// </summary>
        public static EnumInputFormatErrors CheckColumns(string[] columns)
        {
            if (columns.Count(n => ColumnStore.GetResolutionInputColumns().Contains(n.Trim())) == 0)
            {
                return EnumInputFormatErrors.ResolutionColumnError;
            }
            return ImporterBase.TestInputFormatErrors(columns, ColumnStore.OtherColumns);
        }

        /// <summary>
        /// Returns false only when no resolution column is found or the other-column validation
        /// fails. Unknown columns and a missing filter column are logged with row -1 and leave the
        /// return value unchanged.
        /// </summary>
        public override bool CheckAndSetColumns(string[] columns, string filterColumn)
        {
            bool check = true;

            FormatErrorMessage = string.Empty;

            // Array.IndexOf records the first position of each matching header name.
            foreach (string c in columns.Where(c => ColumnStore.GetResolutionInputColumns().Contains(c)))
            {
                ColumnOrdering.Add(c, Array.IndexOf(columns, c));
            }

            if (columns.Count(n => ColumnStore.GetResolutionInputColumns().Contains(n)) < 1)
            {
                FormatErrorMessage = "There are no resolution columns. At least one of " + String.Join(", ", ColumnStore.GetResolutionInputColumns()) + " is required.\n";
                check = false;
            }

            if (!ValidateAgainstColumnStore(columns, ColumnStore.OtherColumns))
            {
                check = false;
            }

            // A column is unrecognised when it is none of these: a known other column, a
            // resolution column, the filter column, an error header or the do-not-import header.
            ImportErrors.UnrecognisedColumnNames = columns.Where(n => !ColumnStore.OtherColumns.Select(c => c.ColumnId).Contains(n) && !ColumnStore.GetResolutionInputColumns().Contains(n) && n != filterColumn && !ErrorHeaders.Contains(n)
                                                                   && n != ImporterBase.DoNotImport.Header).ToList();

            if (ImportErrors.UnrecognisedColumnNames.Any())
            {
                ImportErrors.AddError(-1, EnumValidationCodes.UnknownColumnName);
            }



            // If the filter column is missing, _filterColumn is not assigned and keeps its prior
            // value.
            if (filterColumn != null && !columns.Contains(filterColumn))
            {
                ImportErrors.AddError(-1, EnumValidationCodes.FilterColumnDoesNotExist);
            }
            else
            {
                _filterColumn = filterColumn;
                // The filter column may already be a resolution column with an index recorded,
                // hence the key check.
                if (_filterColumn != null && !ColumnOrdering.ContainsKey(_filterColumn))
                {
                    ColumnOrdering.Add(_filterColumn, Array.IndexOf(columns, _filterColumn));
                }
            }

            // The highest mapped index; ValidateRow rejects shorter rows. E.g. mapped indexes 0, 3
            // and 7 give 7, so each row needs at least 8 fields. -1 when nothing is mapped.
            MaxColumnIndex = ColumnOrdering.Values.Count > 0 ? ColumnOrdering.Values.Max() : -1;

            return check;
        }

        /// <summary>
        /// Works on the whole workspace exposure table at once. Invalid locations are found into a
        /// temporary table and counted. If any exist, those rows are copied to a freshly created
        /// unknown-location table, each line is logged as LocationUnreadable, and the rows are then
        /// deleted from the exposure table. The copy comes before the delete so no row is lost.
        /// </summary>
        internal FallbackResults UniversalValidateResolutionAndDeleteInvalidRows(ImportWorkSpace workSpace)
        {
            var returnObj = new FallbackResults { UnknownTableName = null };
            string invalidTableName = _dbAccess.Exposures.FindInvalidLocations(workSpace.ExposureTableName, ImportErrors);

            // count the invalid rows found, if any are found, create the unknown location output table and move those rows to it
            returnObj.TotalInvalidRows = _dbAccess.GetRowCount(invalidTableName);

            // With no invalid rows, UnknownTableName stays null and no unknown-location table is
            // created.
            if (returnObj.TotalInvalidRows > 0)
            {
                returnObj.UnknownTableName = _dbAccess.CreateUniExposureTables(workSpace.PortfolioId, forceDelete: true);
                // insert rows with unknown location into the unknown location table
                _dbAccess.Exposures.UniversalInsertAggregateUnknownRows(workSpace.ExposureTableName, returnObj.UnknownTableName, invalidTableName);

                foreach (int lineNumber in _dbAccess.Exposures.GetLineNumbers(invalidTableName))
                {
                    ImportErrors.AddError(lineNumber, EnumValidationCodes.LocationUnreadable);
                }

                // delete these rows in the exposure table
                _dbAccess.Exposures.UniversalDeleteInvalidResolutionRows(workSpace.ExposureTableName, invalidTableName);

            }

            // Runs on both paths, after line numbers have been read, so the temporary table is
            // always removed.
            _dbAccess.Exposures.DropInvalidRowsTable(invalidTableName);

            return returnObj;
        }

        private EnumValidationCodes GetUnknownResolutionValidation(EnumResolution resolution)
        {
            switch (resolution)
            {
                case EnumResolution.Address:
                    return EnumValidationCodes.AddressIdUnknown;
                case EnumResolution.Postcode:
                    return EnumValidationCodes.PostcodeUnknown;
                case EnumResolution.Cresta:
                    return EnumValidationCodes.CrestaUnknown;
                case EnumResolution.IcaZone:
                    return EnumValidationCodes.IcaZoneUnknown;
                default:
                    throw new ArgumentOutOfRangeException(nameof(resolution));
            }
        }

        /// <summary>
        /// Blank rows return false without an error; truncated rows and rows with no usable
        /// location return false with an error. Otherwise the row's values are written into the
        /// store returned by getRowRef. The result then depends on column parsing and the rule
        /// checks. filterValue stays null on the early returns.
        /// </summary>
        public bool ValidateRow(int rowNum, string[] rawRow, Func<string, EnumResolution, string, IRowStore> getRowRef,
        Action<LocationParse, EnumResolution, IRowStore> setLocationColumns, out string filterValue)
        {
            #region attempt to find best resolution from input row

            filterValue = null;

            if (IsRowBlank(rawRow))
            {
                return false;
            }

            // E.g. with MaxColumnIndex 7, a row of 7 fields only has indexes 0 to 6, so it is
            // truncated.
            if (rawRow.Count() <= MaxColumnIndex)
            {
                ImportErrors.AddError(rowNum, EnumValidationCodes.RowTruncated);
                return false;
            }

            String countryCode;
            EnumResolution bestRes;
            LocationParse locationCols = FindResolutionFromInput(rawRow, out countryCode, out bestRes);


            if (bestRes == EnumResolution.Undefined)
            {
                ImportErrors.AddError(rowNum, EnumValidationCodes.LocationUnreadable);
                return false;
            }

            // The raw filter cell is used untrimmed; rows without a filter column share the
            // default value.
            filterValue = _filterColumn != null ? rawRow[ColumnOrdering[_filterColumn]] : Constants.DefaultImportFilterColumnValue;

            // Builds a store key such as "North|Postcode|au", so rows are grouped by filter,
            // resolution and country.
            filterValue += "|" + bestRes + "|" + countryCode;

            IRowStore row = getRowRef(filterValue, bestRes, countryCode);
            row["origin_file_line"] = rowNum;

            setLocationColumns(locationCols, bestRes, row);
            #endregion
            ConvertedValues convertedValues = new ConvertedValues();
            // ParseRowFromStore fills convertedValues, which is what the validation rules read.
            if (!ParseRowFromStore(ColumnStore.OtherColumns, rowNum, rawRow, row, countryCode, convertedValues))
            {
                return false;
            }
            return CheckValidationRules(Rules, rowNum, countryCode, convertedValues);
        }

        /// <summary>
        /// Checks resolutions in a fixed order: Cresta, IcaZone, Postcode, Shikuchoson, LatLong,
        /// then Address. Each later one present overwrites bestResolution, so Address wins over
        /// everything. Unparseable numeric codes are stored as -1 but still set the resolution.
        /// </summary>
        private LocationParse FindResolutionFromInput(string[] rawRow, out string countryCode,
        out EnumResolution bestResolution)
        {
            #region Determine the best resolution & country code from Raw row
            // Default country when neither a valid country code nor a usable latitude/longitude or
            // Shikuchoson code is supplied.
            countryCode = "au";
            LocationParse locCols = new LocationParse();

            bestResolution = EnumResolution.Undefined;

            //check if country code is supplied, save it in variableif it is not empty
            if (ExistsAndNotEmpty(rawRow, EnumResolution.Country))
            {
                string rawCode = rawRow[ColumnOrdering[ColumnStore.InputColumn(EnumResolution.Country)]].Trim().ToLower();
                // keep the country read if it is a valid country code
                if (ColumnStore.ReolutionColumnInputFormat(EnumResolution.Country).ValidStrings.Contains(rawCode))
                {
                    countryCode = rawCode;
                }
            }
            // Set before the Shikuchoson and latitude/longitude overrides, so locCols.Country can
            // differ from the returned countryCode. E.g. a country of au with latitude 35.6
            // returns jp.
            locCols.Country = countryCode;

            if (ExistsAndNotEmpty(rawRow, EnumResolution.Cresta))
            {
                locCols.Cresta = GetIntFromRawCols(rawRow, EnumResolution.Cresta);
                bestResolution = EnumResolution.Cresta;

                // -1 keeps the row at this resolution with a code that is not a valid number,
                // rather than rejecting it here.
                if (locCols.Cresta == null)
                {
                    locCols.Cresta = -1;
                }
            }

            if (ExistsAndNotEmpty(rawRow, EnumResolution.IcaZone))
            {
                locCols.IcaZone = GetIntFromRawCols(rawRow, EnumResolution.IcaZone);
                bestResolution = EnumResolution.IcaZone;
                if (locCols.IcaZone == null)
                {
                    locCols.IcaZone = -1;
                }
            }

            if (ExistsAndNotEmpty(rawRow, EnumResolution.Postcode))
            {
                locCols.Postcode = GetIntFromRawCols(rawRow, EnumResolution.Postcode);
                bestResolution = EnumResolution.Postcode;
                if (locCols.Postcode == null)
                {
                    locCols.Postcode = -1;
                }
            }
            // check for resolution of both SIKUCHOSON AND TODOFUKEN in JAPAN ONLY
            if (ExistsAndNotEmpty(rawRow, EnumResolution.Shikuchoson))
            {
                locCols.Code = GetIntFromRawCols(rawRow, EnumResolution.Shikuchoson);

                if (locCols.Code != null)
                {
                    countryCode = "jp";
                    bestResolution = locCols.Code < 100 ? EnumResolution.Todofuken : EnumResolution.Shikuchoson;
                }
                else
                {
                    bestResolution = EnumResolution.Shikuchoson;
                    locCols.Code = -1;
                }

            }
            // Both values must parse as decimals; otherwise the pair is skipped silently and the
            // earlier resolution stands.
            if (ExistsAndNotEmpty(rawRow, EnumResolution.Latitude) && ExistsAndNotEmpty(rawRow, EnumResolution.Longitude))
            {
                decimal lat;
                bool checkLat = decimal.TryParse(rawRow[ColumnOrdering[ColumnStore.InputColumn(EnumResolution.Latitude)]], out lat);
                decimal longd;
                bool checkLong = decimal.TryParse(rawRow[ColumnOrdering[ColumnStore.InputColumn(EnumResolution.Longitude)]], out longd);
                if (checkLat && checkLong)
                {
                    countryCode = FindCountryCodeFromLatLong(lat, longd);
                    locCols.Lat = lat;
                    locCols.Long = longd;
                    bestResolution = EnumResolution.LatLong;
                }
            }

            if (ExistsAndNotEmpty(rawRow, EnumResolution.Address))
            {
                bestResolution = EnumResolution.Address;
                // The address key is used untrimmed and is never parsed, so any non-blank value
                // selects Address.
                string addresskey = rawRow[ColumnOrdering[ColumnStore.InputColumn(EnumResolution.Address)]];
                // if a GNAF - it must be truncated before the lookup --- RLG-3877
                if (addresskey.Length > MaxGnafLength) addresskey = addresskey.Substring(0, MaxGnafLength);
                locCols.AddressId = addresskey;
            }

            if (ExistsAndNotEmpty(rawRow, EnumResolution.State))
            {
                // State is normalised to upper case but never affects the chosen resolution.
                string state = rawRow[ColumnOrdering[ColumnStore.InputColumn(EnumResolution.State)]].Trim().ToUpper();
                locCols.State = state;
            }
            #endregion

            return locCols;
        }

        /// <summary>
        /// Indexes rawRow directly, so it relies on ValidateRow's truncation check having run
        /// first.
        /// </summary>
        private bool ExistsAndNotEmpty(string[] rawRow, EnumResolution res)
        {
            return ColumnOrdering.ContainsKey(ColumnStore.InputColumn(res)) && !(String.IsNullOrWhiteSpace(rawRow[ColumnOrdering[ColumnStore.InputColumn(res)]]));
        }

        /// <summary>
        /// Any positive latitude gives jp regardless of longitude. Latitude 0 or below is split by
        /// longitude, e.g. -33.9/151.2 gives au and -41.3/174.8 gives nz.
        /// </summary>
        private string FindCountryCodeFromLatLong(decimal lat, decimal longd)
        {
            //Using dummy latitude <0> for Aus / NZ -- RLG-4021
            if (lat > 0)
            {
                return "jp";
            }
            if (longd <= AusNzLongitudeSplit)
            {
                return "au";
            }
            return "nz";
        }


        private int? GetIntFromRawCols(string[] rawRow, EnumResolution res)
        {
            int result;
            // Null when the cell is not an integer, e.g. "3000" gives 3000 and "30A" gives null.
            return int.TryParse(rawRow[ColumnOrdering[ColumnStore.InputColumn(res)]], out result) ? (int?)result : null;
        }

        public class ValidationCodeDescriptor
        {
            public string Description { get; set; }
            public string Summary { get; set; }
            public EnumConversionStatus Category { get; set; }
        }

    }

    /// <summary>
    /// Result of UniversalValidateResolutionAndDeleteInvalidRows; UnknownTableName is null when
    /// TotalInvalidRows is 0.
    /// </summary>
    class FallbackResults
    {
        public string UnknownTableName;

        public int TotalInvalidRows;

        public IDictionary<EnumResolution, String> FallbackTablesNames;
    }
}
