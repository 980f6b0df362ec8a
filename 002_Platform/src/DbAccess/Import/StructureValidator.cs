/*
 * Turns raw string rows into parsed structure rows for the importer. A static rule list checks
 * value ranges and fields that exclude one another. CheckAndSetColumns must be called first,
 * because it fixes column positions and MaxColumnIndex. ValidateRow then parses each row, applies
 * the rules and records the row's link in a dependency graph. Every failure is written to the
 * ImporterErrors instance it shares with the importer.
 */
using System.Collections.Generic;
using System.Linq;

namespace Risk.Platform.DbAccess.Import
{
    // ReSharper disable RedundantNameQualifier

    /// <summary>
    /// Takes in row of string[] and outputs a parsed object of IRowStore
    /// </summary>
    internal class StructureValidator : ValidatorBase
    {
        /// <summary>
        /// Hides the base list and is built once per type; ValidateRow passes it explicitly to
        /// CheckValidationRules.
        /// </summary>
        protected new static readonly List<ValidationRule> Rules;
        static StructureValidator()
        {
            Rules = new List<ValidationRule>();
            // When share is present, it must lie in 0 to 1 inclusive, so 1.0 passes and 1.01
            // fails.
            Rules.Add(new ValidationRule<decimal?, decimal?>()
                          {
                              IfExpr = d => d["share"].HasValue,
                              TestExpr = d => d["share"] >= 0.0m && d["share"] <= 1.0m,
                              FailedTestResult = EnumValidationCodes.DecimalValueOutOfRange,
                              UsedInCountries = new List<string> { "au", "jp", "nz" }
                          });
            // A present deductible may be zero but not negative.
            Rules.Add(new ValidationRule<decimal?, decimal?>()
                          {
                              IfExpr = d => d["deductible"].HasValue,
                              TestExpr = d => d["deductible"] >= 0.0m,
                              FailedTestResult = EnumValidationCodes.DecimalValueOutOfRange,
                              UsedInCountries = new List<string> { "au", "jp", "nz" }
                          });
            // A present percent_deductible is a fraction from 0 to 1 inclusive.
            Rules.Add(new ValidationRule<decimal?, decimal?>()
                          {
                              IfExpr = d => d["percent_deductible"].HasValue,
                              TestExpr = d => d["percent_deductible"] >= 0.0m && d["percent_deductible"] <= 1.0m,
                              FailedTestResult = EnumValidationCodes.DecimalValueOutOfRange,
                              UsedInCountries = new List<string> { "au", "jp", "nz" }
                          });
            // A present excess must not be negative.
            Rules.Add(new ValidationRule<decimal?, decimal?>()
                          {
                              IfExpr = d => d["excess"].HasValue,
                              TestExpr = d => d["excess"] >= 0.0m,
                              FailedTestResult = EnumValidationCodes.DecimalValueOutOfRange,
                              UsedInCountries = new List<string> { "au", "jp", "nz" }
                          });
            // Limit must be strictly positive, so a limit of 0 fails with ZeroLimit.
            Rules.Add(new ValidationRule<decimal?, decimal?>()
                          {
                              IfExpr = d => d["limit"].HasValue,
                              TestExpr = d => d["limit"] > 0.0m,
                              FailedTestResult = EnumValidationCodes.ZeroLimit,
                              UsedInCountries = new List<string> { "au", "jp", "nz" }
                          });
            // A row without loc_id must name an agg_in_id.
            Rules.Add(new ValidationRule<string, string>()
                          {
                              IfExpr = d => string.IsNullOrEmpty(d["loc_id"]),
                              TestExpr = d => !string.IsNullOrEmpty(d["agg_in_id"]),
                              FailedTestResult = EnumValidationCodes.BadStructureLink,
                              UsedInCountries = new List<string> { "au", "jp", "nz" }
                          });
            // A row with loc_id must not also name an agg_in_id. Together with the previous rule,
            // this requires exactly one of the two, which InsertLink relies on.
            Rules.Add(new ValidationRule<string, string>()
                          {
                              IfExpr = d => !string.IsNullOrEmpty(d["loc_id"]),
                              TestExpr = d => string.IsNullOrEmpty(d["agg_in_id"]),
                              FailedTestResult = EnumValidationCodes.BadStructureLink,
                              UsedInCountries = new List<string> { "au", "jp", "nz" }
                          });
            // A percentage deductible and a fixed deductible cannot both be given.
            Rules.Add(new ValidationRule<decimal?, decimal?>()
                          {
                              IfExpr = d => d["percent_deductible"].HasValue,
                              TestExpr = d => !d["deductible"].HasValue,
                              FailedTestResult = EnumValidationCodes.DeductibleOverSpecified,
                              UsedInCountries = new List<string> { "au", "jp", "nz" }                              
                          });
            // A max_deductible may only be given without a fixed deductible.
            Rules.Add(new ValidationRule<decimal?, decimal?>()
                          {
                              IfExpr = d => d["max_deductible"].HasValue,
                              TestExpr = d => !d["deductible"].HasValue,
                              FailedTestResult = EnumValidationCodes.DeductibleOverSpecified,
                              UsedInCountries = new List<string> { "au", "jp", "nz" }                              
                          });
            // Likewise, a min_deductible excludes a fixed deductible.
            Rules.Add(new ValidationRule<decimal?, decimal?>()
                          {
                              IfExpr = d => d["min_deductible"].HasValue,
                              TestExpr = d => !d["deductible"].HasValue,
                              FailedTestResult = EnumValidationCodes.DeductibleOverSpecified,
                              UsedInCountries = new List<string> { "au", "jp", "nz" }                              
                          });
            // A franchise excludes a fixed deductible.
            Rules.Add(new ValidationRule<decimal?, decimal?>()
                          {
                              IfExpr = d => d["franchise"].HasValue,
                              TestExpr = d => !d["deductible"].HasValue,
                              FailedTestResult = EnumValidationCodes.DeductibleOverSpecified,
                              UsedInCountries = new List<string> { "au", "jp", "nz" }                              
                          });
            // A franchise also excludes a percentage deductible.
            Rules.Add(new ValidationRule<decimal?, decimal?>()
                          {
                              IfExpr = d => d["franchise"].HasValue,
                              TestExpr = d => !d["percent_deductible"].HasValue,
                              FailedTestResult = EnumValidationCodes.DeductibleOverSpecified,
                              UsedInCountries = new List<string> { "au", "jp", "nz" }                              
                          });
        }

        /// <summary>
        /// The error collection passed in is the one the importer later reports as ErrorRows.
        /// </summary>
        protected internal StructureValidator(ImporterErrors importErrors)
            : base(importErrors)
        {
            
        }

        public override bool CheckAndSetColumns(string[] columns, string filterIrrelevant)
        {
            var returnVal = ValidateAgainstColumnStore(columns, ColumnStore.StructureColumns);
            // With no known columns this is -1, so the truncation check in ValidateRow passes any
            // row length.
            MaxColumnIndex = ColumnOrdering.Values.Count > 0 ? ColumnOrdering.Values.Max() : -1;
            // Collects header names that are not StructureColumns ids and records one header error
            // at row -1. This does not change the returned value.
            ImportErrors.UnrecognisedColumnNames = columns.Where(n => !ColumnStore.StructureColumns.Select(c => c.ColumnId).Contains(n)).ToList();
            if (ImportErrors.UnrecognisedColumnNames.Any())
            {
                ImportErrors.AddError(-1, EnumValidationCodes.UnknownColumnName);
            }
            return returnVal;
        }

        public bool ValidateRow(int rowNum, string[] rawRow, DepGraph structGraph, IRowStore rowRef)
        {
         
            // Blank rows are dropped without recording an error.
            if (IsRowBlank(rawRow)) return false;

            // A row must reach the highest mapped index: with MaxColumnIndex 5, a row needs at
            // least 6 values.
            if (rawRow.Count() <= MaxColumnIndex)
            {
                ImportErrors.AddError(rowNum, EnumValidationCodes.RowTruncated);
                return false;
            }
            // Parsing fills these converted values and rowRef, and the rules then check the
            // converted values; both steps use "au".
            var convertedValues = new ConvertedValues();

            // checks for bad values and parses to CLR types
            if (!ParseRowFromStore(ColumnStore.StructureColumns, rowNum, rawRow, rowRef, "au", convertedValues)) return false;
            
            // Check converted values against validation rules
            if (!CheckValidationRules(Rules, rowNum, "au", convertedValues)) return false;

            // Add edge to graph
            var ret = InsertLink(structGraph, rowRef);
            // A false result means this input-to-output link already exists, so the row is
            // rejected as a duplicate link even though it parsed cleanly.
            if (!ret)
            {
                ImportErrors.AddError(rowNum, EnumValidationCodes.StructureLinkOverSpecified);
            }

            return ret;
        }

        /// <summary>
        /// Vertices are looked up by name, and one is created on first sight. The agg_out_id vertex
        /// is always looked up as a non-location vertex. The input vertex comes from loc_id when
        /// present and otherwise from agg_in_id. The input vertex's Dependencies gains the output
        /// vertex, so edges run from input to output.
        /// </summary>
        private bool InsertLink(DepGraph structGraph, IRowStore newRow)
        {
            var locId = System.Convert.ToString(newRow["loc_id"]);
            var aggInId = System.Convert.ToString(newRow["agg_in_id"]);
            var aggOutId = System.Convert.ToString(newRow["agg_out_id"]);

            // Check if agg_out_id already exists
            var depV = structGraph.FindVert(aggOutId, false);
            if (depV == null)
            {
                // No, then create
                depV = new Vertex { IsLoc = false, Name = aggOutId };
                structGraph.AddVertex(depV);
            }
            // The link rules guarantee exactly one of loc_id and agg_in_id is set, so this choice
            // picks the one present.
            var isLoc = !string.IsNullOrEmpty(locId);
            var matInId = isLoc ? locId : aggInId;

            // Check if loc_id or agg_in_id already exists
            var matV = structGraph.FindVert(matInId, isLoc);
            if (matV == null)
            {
                // No, then create (bool indicating if it's a loc or aggregate mat)
                matV = new Vertex { IsLoc = isLoc, Name = matInId };
                structGraph.AddVertex(matV);
            }
            // Add links if we don't already have them
            if (matV.Dependencies.Contains(depV)) return false;
            matV.Dependencies.Add(depV);
            return true;
        }
    }
    // ReSharper restore RedundantNameQualifier

}
