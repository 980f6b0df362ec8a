/*
 * Provides the shared checks for importing tabular exposure rows. It matches header names to
 * column positions, turns each raw cell string into a typed value, and then runs cross-field rules
 * on the typed values. ValidateAgainstColumnStore must run first, because it fills ColumnOrdering
 * and MissingColumns, which ParseRowFromStore reads for every row. ParseRowFromStore writes each
 * converted value both into the caller's IRowStore and into a ConvertedValues instance, and
 * CheckValidationRules reads that instance afterwards. Problems are reported through
 * ImporterErrors, and the Category found in ValidationCodeLookup decides whether a problem rejects
 * the row or only warns.
 */
using Risk.Platform.Logic;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Risk.Platform.DbAccess.Import
{
    /// <summary>
    /// Holds the column mapping and message state gathered from one header, so each instance serves
    /// one import.
    /// </summary>
    public class ValidatorBase
    {
        /// <summary>
        /// NoError comes first, so it is the enum's default value; an unset FailedTestResult
        /// therefore reports nothing.
        /// </summary>
        public enum EnumValidationCodes
        {
            NoError,
            PostcodeUnknown,
            AddressIdUnknown,
            CrestaUnknown,
            LocationUnreadable,
            StringValueUnknown,
            IntValueUnreadable,
            DecimalValueUnreadable,
            IntBelowMin,
            IntAboveMax,
            NonZeroResidentialBi,
            InvalidMotor,
            InvalidBuildingContents,
            RequiredValueBlank,
            OptionalValueBlank,
            TrivialRow,
            IcaZoneUnknown,
            CrestaUnreadable,
            IcaZoneUnreadable,
            ZeroLimit,
            UnknownColumnName,
            FilterColumnDoesNotExist,
            NoIndustrialHighRise,
            InaccurateZoneDisaggreagtion,
            RowTruncated,
            DecimalValueOutOfRange,
            BadStructureLink,
            DeductibleOverSpecified,
            StructureLinkOverSpecified,
            IncompatibleValues,
            LatLongOutOfBounds,
            UnknownResolutionCode,
            InvalidPostcodesInUnknown
        }

        /// <summary>
        /// Every EnumValidationCodes value has an entry here, so the lookups in ParseRowFromStore
        /// and CheckValidationRules cannot miss. Only Category decides the outcome: Error makes the
        /// row invalid, while Warning and Success leave it valid. For example, IntValueUnreadable
        /// is a Warning, so an unparsable integer leaves the column null but does not reject the
        /// row.
        /// </summary>
        public static readonly Dictionary<EnumValidationCodes, ExposureValidator.ValidationCodeDescriptor> ValidationCodeLookup = new Dictionary<EnumValidationCodes, ExposureValidator.ValidationCodeDescriptor>
        {
            {EnumValidationCodes.NoError, new ExposureValidator.ValidationCodeDescriptor(){Description="No Error", Summary="Success", Category = EnumConversionStatus.Success}},

            {EnumValidationCodes.PostcodeUnknown, new ExposureValidator.ValidationCodeDescriptor(){Description="Unknown Postcode.", Summary="Unknown Postcode", Category=EnumConversionStatus.Error}},
            {EnumValidationCodes.AddressIdUnknown, new ExposureValidator.ValidationCodeDescriptor(){Description="Unknown GNAF.", Summary="Unknown GNAF", Category=EnumConversionStatus.Error}},
            {EnumValidationCodes.CrestaUnknown, new ExposureValidator.ValidationCodeDescriptor(){Description = "Unknown Cresta.", Summary="Unknown Cresta", Category=EnumConversionStatus.Error}},
            {EnumValidationCodes.LocationUnreadable, new ExposureValidator.ValidationCodeDescriptor(){Description="Couldn't read Location Format.", Summary="Invalid Location Format", Category=EnumConversionStatus.Error}},
            {EnumValidationCodes.StringValueUnknown, new ExposureValidator.ValidationCodeDescriptor(){Description="Unknown value for {0}. It must be one of {1}", Summary="Unknown String Value", Category=EnumConversionStatus.Error}},
            {EnumValidationCodes.IntValueUnreadable, new ExposureValidator.ValidationCodeDescriptor(){Description="Unknown format for {0}. It must be an integer.", Summary="Invalid Integer Format", Category=EnumConversionStatus.Warning}},
            {EnumValidationCodes.DecimalValueUnreadable, new ExposureValidator.ValidationCodeDescriptor(){Description="Unknown format for {0}. It must be an decimal value.", Summary="Invalid Decimal Format", Category=EnumConversionStatus.Error}},
            {EnumValidationCodes.IntBelowMin, new ExposureValidator.ValidationCodeDescriptor(){Description="Integer value for {0} is out of range. It must be greater than {1}.", Summary="Integer Below Minimum", Category=EnumConversionStatus.Error}},
            {EnumValidationCodes.IntAboveMax, new ExposureValidator.ValidationCodeDescriptor(){Description="Integer value for {0} is out of range. It must be less than {1}.", Summary="Integer Above Maximum", Category=EnumConversionStatus.Error}},
            {EnumValidationCodes.NonZeroResidentialBi, new ExposureValidator.ValidationCodeDescriptor(){Description="business_interruption_sum_insured must be blank or zero if line_of_business is 'Residential'", Summary="Non-Zero Residential Business Interruption", Category=EnumConversionStatus.Error}},
            {EnumValidationCodes.InvalidMotor, new ExposureValidator.ValidationCodeDescriptor(){Description="for a 'motor' exposure - building_sum_insured and contents_sum_insured must be zero", Summary="Invalid Motor Exposure", Category=EnumConversionStatus.Error}},
            {EnumValidationCodes.InvalidBuildingContents, new ExposureValidator.ValidationCodeDescriptor(){Description="for a 'building' and or 'contents' exposure - motor_sum_insured must be zero", Summary="Invalid Building/Contents Exposure", Category=EnumConversionStatus.Error}},
            {EnumValidationCodes.RequiredValueBlank, new ExposureValidator.ValidationCodeDescriptor(){Description="Required value for {0} was blank", Summary="Required Value Blank", Category=EnumConversionStatus.Error}},
            {EnumValidationCodes.OptionalValueBlank, new ExposureValidator.ValidationCodeDescriptor(){Description="Value for {0} was blank. Using default value {1}", Summary="Optional Value Y Blank", Category=EnumConversionStatus.Warning}},
            {EnumValidationCodes.TrivialRow, new ExposureValidator.ValidationCodeDescriptor(){Description="The row has no sum insured. At least one of building- contents- motor- or building_interruption-  _sum_insured must be non-zero", Summary="No Sum Insured", Category=EnumConversionStatus.Error}},
            {EnumValidationCodes.IcaZoneUnknown, new ExposureValidator.ValidationCodeDescriptor(){Description="Unknown ICA Zone.", Summary="Unknown ICA Zone", Category=EnumConversionStatus.Error}},
            {EnumValidationCodes.CrestaUnreadable, new ExposureValidator.ValidationCodeDescriptor(){Description = "Couldn't read Cresta Format.", Summary="Invalid Cresta Format", Category=EnumConversionStatus.Error}},
            {EnumValidationCodes.IcaZoneUnreadable, new ExposureValidator.ValidationCodeDescriptor(){Description="Couldn't read ICA Zone Format.", Summary="Invalid ICA Zone Format", Category=EnumConversionStatus.Error}},
            {EnumValidationCodes.ZeroLimit, new ExposureValidator.ValidationCodeDescriptor(){Description="A limit field was set to zero which will produce zero losses. Set the limit to a non-zero value or delete/leave blank for no limit", Summary="Zero Limit Field", Category=EnumConversionStatus.Warning}},
            {EnumValidationCodes.UnknownColumnName, new ExposureValidator.ValidationCodeDescriptor(){Description="The column header was unrecognised. Data in this column will be ignored.", Summary="Unknown Column Name", Category=EnumConversionStatus.Warning}},
            {EnumValidationCodes.FilterColumnDoesNotExist, new ExposureValidator.ValidationCodeDescriptor(){Description="Couldn't find the filter column to separate the portfolio. Portfolio imported as a single item.", Summary="Filter Column does not Exist", Category=EnumConversionStatus.Warning}},
            {EnumValidationCodes.NoIndustrialHighRise, new ExposureValidator.ValidationCodeDescriptor(){Description="Industrial highrise is ignored. high_rise = false will be assumed for this column.", Summary="Industrial highrise ignored", Category=EnumConversionStatus.Warning}},
            {EnumValidationCodes.InaccurateZoneDisaggreagtion, new ExposureValidator.ValidationCodeDescriptor(){Description="A Cresta or ICA Zone with a low number of risks (no_risks) may produce an inaccurate postcode disaggregtion.", Summary="Inaccurate ICA Zone Disaggragtion", Category=EnumConversionStatus.Warning}},
            {EnumValidationCodes.RowTruncated, new ExposureValidator.ValidationCodeDescriptor(){Description = "Row Truncated", Summary = "The row does not have enough values in it.", Category = EnumConversionStatus.Error}},
            {EnumValidationCodes.DecimalValueOutOfRange, new ExposureValidator.ValidationCodeDescriptor(){Description="Decimal Value Out Of Range", Summary="The decimal value is too large or too small", Category = EnumConversionStatus.Error}},
            {EnumValidationCodes.BadStructureLink, new ExposureValidator.ValidationCodeDescriptor(){Description = "Incorrect Structure Link Specification", Summary = "Either loc_id or agg_in_id, but not both, must be blank", Category = EnumConversionStatus.Error}},
            { EnumValidationCodes.DeductibleOverSpecified, new ExposureValidator.ValidationCodeDescriptor(){ Description = "Deductible Overspecified", Summary = "You can't set both a deductible and percent deductible", Category = EnumConversionStatus.Error } },
            { EnumValidationCodes.StructureLinkOverSpecified, new ExposureValidator.ValidationCodeDescriptor(){ Description = "Structure Link Overspecified", Summary = "A link in the structure definition has been specified multiple times", Category = EnumConversionStatus.Error } },
            { EnumValidationCodes.IncompatibleValues, new ExposureValidator.ValidationCodeDescriptor(){ Description = "Incompatible Values", Summary = "There cannot be a value for Pre-Post Ratio and Year Built set for the same risk", Category = EnumConversionStatus.Error } },
            { EnumValidationCodes.LatLongOutOfBounds, new ExposureValidator.ValidationCodeDescriptor(){ Description = "The Latitude and Longitude are out of bounds for the region.", Summary = "Lat Long Out Of bounds", Category = EnumConversionStatus.Warning } },
            { EnumValidationCodes.UnknownResolutionCode, new ExposureValidator.ValidationCodeDescriptor(){ Description = "The Code for {0} is unknown.", Summary = "Unknown Resolution Code", Category = EnumConversionStatus.Warning } },
            { EnumValidationCodes.InvalidPostcodesInUnknown, new ExposureValidator.ValidationCodeDescriptor(){ Description = "There were invalid postcodes or Crestas in the unknown portfolio.", Summary = "Unknown Postcode/Cresta in generated portfolio", Category = EnumConversionStatus.Warning } }
        };
       
        
        /// <summary>
        /// Collects the typed values of the row being parsed, keyed by column name and split by
        /// target type, so that validation rules can read them. Every write goes to both the row
        /// store and the matching dictionary, which keeps the two views in step.
        /// </summary>
        protected class ConvertedValues
        {
            /// <summary>
            /// A key with a null value means the column was converted to null or failed conversion.
            /// A missing key means the column was never processed for this row, for example because
            /// it is not used in the current country.
            /// </summary>
            public readonly Dictionary<string, string> StringParams = new Dictionary<string, string>();
            public readonly Dictionary<string, int?> IntParams = new Dictionary<string, int?>();
            public readonly Dictionary<string, decimal?> DecimalParams = new Dictionary<string, decimal?>();
            public readonly Dictionary<string, bool?> BoolParams = new Dictionary<string, bool?>();
            /// <summary>
            /// Matched after trimming and lower-casing, so "Yes", " Y " and "1" all read as true.
            /// </summary>
            private readonly IEnumerable<string> _trueStrings = new List<string>() { "true", "t", "1", "yes", "y" };

            /// <summary>
            /// DefaultToNull wins over any typed default. Otherwise the InputFormat default for the
            /// target type is stored. Only string, int, decimal and bool are supported; any other
            /// target type throws ArgumentOutOfRangeException.
            /// </summary>
            public void SetDefault(InputFormat fmt, string colName, string countryCode, IRowStore validRow)
            {
                if(fmt.DefaultToNull)
                    SetNullInStaticTypeDict(fmt.TargetType, colName, validRow);
                else if(fmt.TargetType == typeof(string))
                    SetColumn(colName, fmt.DefaultString, validRow);
                else if(fmt.TargetType == typeof(int))
                    SetColumn(colName, fmt.DefaultInt, validRow);
                else if(fmt.TargetType == typeof(decimal))
                    SetColumn(colName, fmt.DefaultDecimal, validRow);
                else if(fmt.TargetType == typeof(bool))
                    SetColumn(colName, fmt.DefaultBool, validRow);
                else
                    throw new ArgumentOutOfRangeException(fmt.TargetType.ToString(), "Trying to convert unknown InputFormat");
            }

            /// <summary>
            /// Writes DBNull into the row store but a plain null into the typed dictionary, so that
            /// row and dictionary agree the column is empty.
            /// </summary>
            private void SetNullInStaticTypeDict(Type ty, string colName, IRowStore validRow)
            {
                validRow[colName] = DBNull.Value;

                if(ty == typeof(string))
                    StringParams[colName] = null;
                else if(ty == typeof(int))
                    IntParams[colName] = null;
                else if(ty == typeof(decimal))
                    DecimalParams[colName] = null;
                else if(ty == typeof(bool))
                    BoolParams[colName] = null;
                else
                    throw new ArgumentOutOfRangeException(ty.ToString(), "Trying to convert unknown InputFormat");
            }

            /// <summary>
            /// The row store and the dictionary are nulled before converting. As a result, a failed
            /// conversion leaves the column null instead of a value from an earlier row on the same
            /// instance. Each typed helper only writes on success. The returned code is NoError or
            /// one of the conversion failure codes, and errorMessageParam carries the detail text
            /// for that code.
            /// </summary>
            public EnumValidationCodes Convert(InputFormat fmt, string val, string colName, string countryCode, IRowStore validRow, out string errorMessageParam)
            {
                errorMessageParam = String.Empty;
                SetNullInStaticTypeDict(fmt.TargetType, colName, validRow);
                EnumValidationCodes validity;

                if(fmt.TargetType == typeof(string))
                    validity = ConvertString(fmt, val, colName, validRow, out errorMessageParam);
                else if (fmt.TargetType == typeof(int))
                    validity = ConvertInteger(fmt, val, colName, validRow, out errorMessageParam);
                else if(fmt.TargetType == typeof(decimal))
                    validity = ConvertDecimal(fmt, val, colName, validRow, out errorMessageParam);
                else if (fmt.TargetType == typeof(bool))
                    validity = ConvertBool(fmt, val, colName, validRow, out errorMessageParam);
                else
                    throw new ArgumentOutOfRangeException(fmt.TargetType.ToString(), "Trying to convert unknown InputFormat");

                return validity;
            }


            /// <summary>
            /// Never fails: any text outside _trueStrings, such as "no", "false" or "maybe",
            /// becomes false rather than producing a validation code.
            /// </summary>
            private EnumValidationCodes ConvertBool(InputFormat fmt, string val, string colName, IRowStore validRow, out string errorMessageParam)
            {
                errorMessageParam = string.Empty;
                val = val.Trim().ToLower();
                var boolVal = _trueStrings.Contains(val);
                SetColumn(colName, boolVal, validRow);
                return EnumValidationCodes.NoError;
            }

            /// <summary>
            /// decimal.TryParse uses the current culture, and with its default number style it
            /// accepts leading and trailing spaces. For example, " 12.5" is stored as 12.5, while
            /// "12,5,0" fails and leaves the column null.
            /// </summary>
            private EnumValidationCodes ConvertDecimal(InputFormat fmt, string val, string colName, IRowStore validRow, out string errorMessageParam)
            {
                EnumValidationCodes validity = EnumValidationCodes.NoError;
                errorMessageParam = string.Empty;
                decimal decimalVal;
                bool success = decimal.TryParse(val, out decimalVal);

                if(success)
                {
                    SetColumn(colName, decimalVal, validRow);
                }
                else
                {
                    // DecimalValueUnreadable is an Error category, so this failure rejects the
                    // row.
                    validity = EnumValidationCodes.DecimalValueUnreadable;
                    errorMessageParam = "Unknown format for " + colName + ". It must be a decimal value.";
                }


                return validity;
            }

            /// <summary>
            /// The bounds are inclusive. With MinInt 1 and MaxInt 10, an input of 0 gives
            /// IntBelowMin with parameter "1", 11 gives IntAboveMax with parameter "10", and 10 is
            /// stored. A null bound is not checked.
            /// </summary>
            private EnumValidationCodes ConvertInteger(InputFormat fmt, string val, string colName, IRowStore validRow, out string errorMessageParam)
            {
                EnumValidationCodes validity = EnumValidationCodes.NoError;

                errorMessageParam = string.Empty;
                int intVal;
                bool success = int.TryParse(val, out intVal);
                if(success)
                {
                    // An out-of-range value is not stored, so the column stays at the null set by
                    // Convert.
                    if(fmt.MinInt != null && intVal < fmt.MinInt)
                    {
                        validity = EnumValidationCodes.IntBelowMin;
                        errorMessageParam = fmt.MinInt.ToString();
                    }
                    else if(fmt.MaxInt != null && intVal > fmt.MaxInt)
                    {
                        validity = EnumValidationCodes.IntAboveMax;
                        errorMessageParam = fmt.MaxInt.ToString();
                    }
                    else
                    {
                        SetColumn(colName, intVal, validRow);
                    }
                }
                else
                {
                    // No parameter is set here, so the reported detail text stays empty.
                    validity = EnumValidationCodes.IntValueUnreadable;
                }

                return validity;
            }

            /// <summary>
            /// A null ValidStrings accepts any text as-is. Otherwise the match ignores case, and
            /// the stored value is the spelling from ValidStrings; for example, input "residential"
            /// is saved as the list's own casing.
            /// </summary>
            private EnumValidationCodes ConvertString(InputFormat fmt, string val, string colName, IRowStore validRow, out string errorMessageParam)
            {
                EnumValidationCodes validity = EnumValidationCodes.NoError;

                errorMessageParam = string.Empty;
                if(fmt.ValidStrings == null)
                {
                    SetColumn(colName, val, validRow);
                }
                else
                {
                    // SingleOrDefault throws InvalidOperationException if two entries of
                    // ValidStrings match the same input ignoring case, so the list must not hold
                    // case-only duplicates. The input is compared untrimmed, so surrounding spaces
                    // prevent a match.
                    var matchingString = fmt.ValidStrings.SingleOrDefault(s => s.Equals(val, StringComparison.InvariantCultureIgnoreCase));
                    if(matchingString != null)
                    {
                        SetColumn(colName, matchingString, validRow);
                    }
                    else
                    {
                        validity = EnumValidationCodes.StringValueUnknown;
                        // Gives the accepted values joined with "/", for example "a/b/c", for the
                        // error description.
                        errorMessageParam = string.Join("/", fmt.ValidStrings.ToArray());
                    }
                }

                return validity;
            }

            /// <summary>
            /// Each SetColumn overload writes both views; the row store receives the boxed value,
            /// and the dictionary receives the nullable form.
            /// </summary>
            private void SetColumn(string colName, decimal decimalVal, IRowStore validRow)
            {
                validRow[colName] = decimalVal;
                DecimalParams[colName] = decimalVal;
            }

            private void SetColumn(string colName, bool boolVal, IRowStore validRow)
            {
                validRow[colName] = boolVal;
                BoolParams[colName] = boolVal;
            }

            private void SetColumn(string colName, int intVal, IRowStore validRow)
            {
                validRow[colName] = intVal;
                IntParams[colName] = intVal;
            }

            private void SetColumn(string colName, string val, IRowStore validRow)
            {
                validRow[colName] = val;
                StringParams[colName] = val;
            }
        }

        /// <summary>
        /// Lets rules with different generic type pairs be kept in one list and run against a
        /// single ConvertedValues instance.
        /// </summary>
        protected abstract class ValidationRule
        {
            public EnumValidationCodes FailedTestResult;
            /// <summary>
            /// Rules apply only when this list contains the row's country code, as filtered in
            /// CheckValidationRules; a null list throws there.
            /// </summary>
            public IEnumerable<string> UsedInCountries { get; set; }

            /// <summary>
            /// Picks the typed dictionaries that match the rule's generic arguments by testing the
            /// runtime type. Ten pairs are supported. Any other pair, such as
            /// ValidationRule&lt;bool?, string&gt;, throws InvalidCastException when the rule is
            /// first run.
            /// </summary>
            public EnumValidationCodes CheckValidity(ConvertedValues cv)
            {
                if(this is ValidationRule<string, decimal?>)
                    return ((ValidationRule<string, decimal?>)this).CheckValidity(cv.StringParams, cv.DecimalParams);

                if(this is ValidationRule<string, string>)
                    return ((ValidationRule<string, string>)this).CheckValidity(cv.StringParams, cv.StringParams);

                if(this is ValidationRule<string, int?>)
                    return ((ValidationRule<string, int?>)this).CheckValidity(cv.StringParams, cv.IntParams);

                if(this is ValidationRule<int?, decimal?>)
                    return ((ValidationRule<int?, decimal?>)this).CheckValidity(cv.IntParams, cv.DecimalParams);

                if(this is ValidationRule<int?, string>)
                    return ((ValidationRule<int?, string>)this).CheckValidity(cv.IntParams, cv.StringParams);

                if(this is ValidationRule<int?, int?>)
                    return ((ValidationRule<int?, int?>)this).CheckValidity(cv.IntParams, cv.IntParams);

                if(this is ValidationRule<decimal?, decimal?>)
                    return ((ValidationRule<decimal?, decimal?>)this).CheckValidity(cv.DecimalParams, cv.DecimalParams);

                if(this is ValidationRule<decimal?, string>)
                    return ((ValidationRule<decimal?, string>)this).CheckValidity(cv.DecimalParams, cv.StringParams);

                if(this is ValidationRule<decimal?, int?>)
                    return ((ValidationRule<decimal?, int?>)this).CheckValidity(cv.DecimalParams, cv.IntParams);

                if (this is ValidationRule<string, bool?>)
                    return ((ValidationRule<string, bool?>)this).CheckValidity(cv.StringParams, cv.BoolParams);

                throw new InvalidCastException("Validation Rule has an unknown signature");
            }

        }

        /// <summary>
        /// IfExpr decides whether the rule applies to the row, and TestExpr decides whether the row
        /// passes. Both read the typed dictionaries by column name, so a lambda that indexes a key
        /// absent for this row throws KeyNotFoundException.
        /// </summary>
        protected class ValidationRule<TIf, TTest> : ValidationRule
        {
            public Func<Dictionary<string, TIf>, bool> IfExpr;
            public Func<Dictionary<string, TTest>, bool> TestExpr;

            /// <summary>
            /// Both delegates must be set before this is called. If IfExpr is false, the rule does
            /// not apply and NoError is returned. Only when IfExpr is true and TestExpr is false is
            /// FailedTestResult returned.
            /// </summary>
            public EnumValidationCodes CheckValidity(Dictionary<string, TIf> ifParams, Dictionary<string, TTest> testParams)
            {
                if(!IfExpr(ifParams))
                    return EnumValidationCodes.NoError;

                if(TestExpr(testParams))
                    return EnumValidationCodes.NoError;

                return FailedTestResult;
            }
        }

        protected int MaxColumnIndex;
        /// <summary>
        /// Maps each header name found exactly once to its index in the header; it is filled by
        /// ValidateAgainstColumnStore and read by ParseRowFromStore.
        /// </summary>
        protected readonly Dictionary<string, int> ColumnOrdering = new Dictionary<string, int>();
        protected ImporterErrors ImportErrors;
        /// <summary>
        /// Optional columns absent from the header; for these columns ParseRowFromStore stores the
        /// default instead of reading the row.
        /// </summary>
        protected readonly List<string> MissingColumns = new List<string>();

        protected ValidatorBase(ImporterErrors importErrors)
        {
            ImportErrors = importErrors;
        }
        /// <summary>
        /// Starts as null and collects newline-terminated messages for header problems that make
        /// ValidateAgainstColumnStore return false.
        /// </summary>
        public string FormatErrorMessage
        {
            get; protected set;
        }

        /// <summary>
        /// Starts as null and collects messages for absent optional columns whose defaults will be
        /// used.
        /// </summary>
        public string FormatWarningMessage
        {
            get; protected set;
        }

        /// <summary>
        /// Header names are compared exactly, including case. Names in the header that are not in
        /// the column store are not looked at here. The method records all problems before
        /// returning, so one call reports every duplicate and every missing required column.
        /// Dictionary.Add throws if the same ColumnId appears twice in columnStore or if this runs
        /// twice on one instance.
        /// </summary>
        protected bool ValidateAgainstColumnStore(string[] columns, IEnumerable<ColumnItem> columnStore)
        {
            var valid = true;

            foreach(var columnItem in columnStore)
            {
                var columnName = columnItem.ColumnId;
                var inputFormat = columnItem.InputFormat;

                // For example, a header of ["a", "b", "a"] gives a count of 2 for "a", which is an
                // error. A count of 1 for "b" maps "b" to index 1.
                var colCount = columns.Count(n => n == columnName);
                if(colCount == 1)
                    ColumnOrdering.Add(columnName, Array.IndexOf(columns, columnName));
                else if(colCount > 1)
                {
                    FormatErrorMessage += "There is more than one column labelled " + columnName + ".\n";
                    valid = false;
                }
                else if(colCount < 1)
                {
                    if(inputFormat.IsRequired)
                    {
                        FormatErrorMessage += "A column labelled " + columnName + " is required.\n";
                        valid = false;
                    }
                    else
                    {
                        FormatWarningMessage += "There is no column labelled " + columnName + ". Default value " +
                                                inputFormat.GetDefault() + " will be used.";
                        MissingColumns.Add(columnName);
                    }

                }
            }

            return valid;
        }

        /// <summary>
        /// Compares against the number of columns mapped, not the header length. Header columns
        /// that are unknown or duplicated therefore make a full-width row fail this test.
        /// </summary>
        protected bool IsRowMatchingColumns(string[] rawRow)
        {
            return rawRow.Count() == ColumnOrdering.Count;
        }

        /// <summary>
        /// Only exactly empty strings count as blank, so a cell holding spaces makes the row
        /// non-blank; a row with no cells counts as blank.
        /// </summary>
        protected static bool IsRowBlank(IEnumerable<string> rawRow)
        {
            return rawRow.All(s => s == String.Empty);
        }

        /// <summary>
        /// Only columns whose UsedInCountries contains countryCode are processed, in column-store
        /// order. Reading a cell needs ColumnOrdering to hold the column and the row to be long
        /// enough at that index. Otherwise the indexer throws. Every column is processed even after
        /// a failure, so one row can report several errors. The result is false if any
        /// Error-category code was raised.
        /// </summary>
        protected bool ParseRowFromStore(IEnumerable<ColumnItem> columnStore, int rowNum, string[] rawRow, IRowStore validRow, string countryCode, ConvertedValues converts)
        {
            var rowIsValid = true;
            foreach(var c in columnStore.Where(c => c.UsedInCountries.Contains(countryCode)))
            {
                var colName = c.ColumnId;
                var inputFormat = c.InputFormat;

                if (MissingColumns.Contains(colName))
                {
                    converts.SetDefault(inputFormat, colName, countryCode, validRow);
                    continue;
                }

                var rawVal = rawRow[ColumnOrdering[colName]];
                // A cell of spaces counts as blank here, but a non-blank cell is passed to Convert
                // untrimmed.
                if (rawVal.Trim() == String.Empty)
                {
                    if(inputFormat.IsRequired)
                    {
                        // The column is left unconverted, so its typed dictionary keeps whatever
                        // this ConvertedValues held before for that column.
                        ImportErrors.AddError(rowNum, EnumValidationCodes.RequiredValueBlank, colName, "");
                        rowIsValid = false;
                    }
                    else
                    {
                        converts.SetDefault(inputFormat, colName, countryCode, validRow);
                        // No warning is issued when the default is null or the format asks not to
                        // warn on blanks. The parameter passed is DefaultString, whatever the
                        // target type.
                        if(!inputFormat.DefaultToNull && !inputFormat.DoNotWarnBlanks)
                        {
                            ImportErrors.AddError(rowNum, EnumValidationCodes.OptionalValueBlank, colName, inputFormat.DefaultString);
                        }
                    }
                }
                else
                {
                    string errorParam;
                    var validationCode = converts.Convert(inputFormat, rawVal, colName, countryCode, validRow, out errorParam);
                    if(validationCode != EnumValidationCodes.NoError)
                        ImportErrors.AddError(rowNum, validationCode, colName, errorParam);

                    // NoError maps to Success, so a successful conversion never clears rowIsValid.
                    if(ValidationCodeLookup[validationCode].Category == EnumConversionStatus.Error)
                        rowIsValid = false;
                }
            }

            return rowIsValid;
        }

        /// <summary>
        /// Runs after ParseRowFromStore has filled converts for the same row. Rules are checked in
        /// list order, and all of them run even after one fails. A rule failure is reported with
        /// empty column and parameter text, since a rule may involve several columns.
        /// </summary>
        protected bool CheckValidationRules(IEnumerable<ValidationRule> rules, int rowNum, string countryCode, ConvertedValues converts)
        {
            var rowIsValid = true;
            foreach(var validationRule in rules.Where(r => r.UsedInCountries.Contains(countryCode)))
            {
                var validationCode = validationRule.CheckValidity(converts);

                if(validationCode != EnumValidationCodes.NoError)
                    ImportErrors.AddError(rowNum, validationCode, "", "");

                // Warning-category rule results are logged but still leave the row valid.
                if(ValidationCodeLookup[validationCode].Category == EnumConversionStatus.Error)
                    rowIsValid = false;
            }

            return rowIsValid;
        }
    }
}
