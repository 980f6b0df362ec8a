/*
 * Base for exposure importers that read location rows from an input file, group them by the value
 * of an optional filter column, and write each group to its own portfolio's exposure and cover
 * tables. A concrete importer calls RetrieveDataRowForFilter to get a fresh row for a group, fills
 * it, calls SetResolutionColumnFromParsed and AddRow to buffer exposure and cover rows, and
 * flushes them with InsertAllDataTables. The per-group ImportWorkSpace objects in _filterValueDict
 * hold all shared state. Import then runs spatial resolution, scope evaluation and
 * unknown-location handling over every group, and reports one completion per portfolio, including
 * any "_unknown" portfolios.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Newtonsoft.Json;
using Risk.Platform.DbAccess.Accessors;
using Risk.Platform.Logging;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Import
{
    // Common code for each exposure importer
    public abstract class ExposureImporterBase : ImporterBase
    {
        /// <summary>
        /// Name of the input column whose values split rows into separate portfolios. It comes from
        /// the job and is handed to SetupForInsert.
        /// </summary>
        private readonly string _filterColumn;
        /// <summary>
        /// One workspace per filter value. The key is the text before the first '|' of the lookup
        /// string. The dictionary is rebuilt at the start of each Import call and filled lazily by
        /// RetrieveDataRowForFilter.
        /// </summary>
        private Dictionary<string, ImportWorkSpace> _filterValueDict;
        private readonly EnumImportUnknownMode _importUnknownMode;
        /// <summary>
        /// Completions for the "_unknown" portfolios built after the main import.
        /// GetImportCompletions appends them after the per-group entries.
        /// </summary>
        private readonly List<ImportCompleteOutput> _unknownDistributionCompletions = new List<ImportCompleteOutput>();
        private DateTime _startTime;
        /// <summary>
        /// Counter for generated location ids. It is shared by every group of this importer, so ids
        /// run rf_loc_1, rf_loc_2 and so on across the whole file, not per portfolio.
        /// </summary>
        private int _keyGenInt = 1;
        private readonly string _targetBaseCurrency;

        protected ExposureImporterBase(ImportJobSpec job) : base(job)
        {
            _filterColumn = job.FilterColumn;
            _importUnknownMode = job.UnknownDistributionMode;
            _targetBaseCurrency = job.TargetBaseCurrency;
        }

        /// <summary>
        /// Imports an exposure data file to the database
        /// </summary>
        /// <generates>
        /// ImportStatus: Results of the import attempt
        /// ImportSummary: Text summary of the import results
        /// ImportCompletions: Details about what was imported (could be many different portfolios if a filter column is used)
        /// ErrorRows: Lists exact error messages and lines of rejected data
        /// </generates>
        public override ImportCompleteAggregateOutput Import()
        {
            // Taken once, so every per-portfolio completion reports the same duration, measured
            // from here to when completions are built.
            _startTime = DateTime.Now;
            var cancelToken = CancelTokenSrc.Token;

            // The status starts as FileStateInvalid and is only raised to Success after every
            // stage has finished.
            var importOutput = new ImportCompleteAggregateOutput { ImportStatus = EnumImportStatus.FileStateInvalid };
            try
            {
                cancelToken.ThrowIfCancellationRequested();

                // Reset before setup because RetrieveDataRowForFilter, which the subclass's insert
                // step calls, adds workspaces to this dictionary.
                _filterValueDict = new Dictionary<string, ImportWorkSpace>();
                Status = "Examining Input File...";
                ImportErrors = new ImporterErrors();
                Validator = new ExposureValidator(DbAccessor, ImportErrors);
                var initStatus = SetupForInsert(_filterColumn);

                if (initStatus != EnumImportStatus.Success)
                {
                    importOutput.ImportStatus = initStatus;
                    importOutput.ErrorInfo = Status;

                    return importOutput;
                }

                Status = "Inserting Data into Table...";
                importOutput.ImportStatus = InsertDataIntoTables(cancelToken);

                // On a failed insert, completions are built here because this path returns early.
                // Any unknown-location tables that validation already created are dropped, both
                // the aggregate table and its exposure-to-cover companion, since
                // CreateUnknownDistributionPortfolio will never run for them.
                if (importOutput.ImportStatus != EnumImportStatus.Success)
                {
                    importOutput.ErrorInfo = Status;
                    importOutput.ImportCompletions = GetImportCompletions((DateTime.Now).Subtract(_startTime),
                        importOutput.ImportStatus);

                    foreach (ImportWorkSpace importWorkSpace in _filterValueDict.Values.Where(i => i.UnknownAggregateTableName != null))
                    {
                        DbAccessor.DeleteUnknownTable(importWorkSpace.UnknownAggregateTableName);
                        DbAccessor.DeleteUnknownTable(importWorkSpace.UnknownAggregateTableName.ExposureToCoverTableName());
                    }
                    return importOutput;
                }

                // Resolution is filled from address ids and then from coordinates, for each
                // country database installed, before the scope evaluation below reads the tables.
                Status = "Spatial Analysis...";
                foreach (ImportWorkSpace importWorkSpace in _filterValueDict.Values)
                {
                    foreach (var countryCode in Countries.InstalledDb)
                    {
                        DbAccessor.FillResolutionFromAddressId(importWorkSpace.ExposureTableName, countryCode);
                        DbAccessor.FillResolutionFromLatLong(importWorkSpace.ExposureTableName, countryCode);
                    }
                }

                Status = "Evaluating Model Scope...";
                foreach (ImportWorkSpace importWorkSpace in _filterValueDict.Values)
                {
                    // Each group's scope update runs in its own transaction, committed before the
                    // next group starts.
                    var transaction = DbConn.GetTransaction();
                    ExposuresAccessor.UniversalUpdateInScope(DbConn, transaction, importWorkSpace.ExposureTableName);
                    transaction.Commit();
                }

                Status = "Creating Unknown Portfolios...";
                // Only groups where ValidateAndProcessResolutions removed invalid rows are marked
                // HasUnknownRows and given an unknown aggregate table.
                foreach (var importWorkSpace in
                    _filterValueDict.Values.Where(i => i.HasUnknownRows))
                {
                    CreateUnknownDistributionPortfolio(importWorkSpace, _importUnknownMode, ImportErrors);
                }

                importOutput.ImportStatus = EnumImportStatus.Success;
                importOutput.ImportSummary = ImportSummary;
                importOutput.ErrorRows = ImportErrors;
                importOutput.ImportFilePath = ImportFilePath;
                importOutput.ImportBaseName = ImportBaseName;
            }
            catch (DbException dbex)
            {
                HandleImportDbError(importOutput, dbex);
            }
            catch (Exception e)
            {
                HandleImportGeneralError(importOutput, e);
            }
            finally
            {
                // The connection is closed on every path, including the early returns above. The
                // completions below are still built after the close.
                DbConn.Close();
            }
            importOutput.ImportCompletions = GetImportCompletions((DateTime.Now).Subtract(_startTime), importOutput.ImportStatus);
            return importOutput;
        }

        /// <summary>
        /// In Reject mode, nothing is created and the unknown rows are simply dropped. In any other
        /// mode, a "&lt;portfolio&gt;_unknown" portfolio is created at postcode resolution and its
        /// scope is evaluated. The unknown rows are copied into it only in DistributeToPortfolio
        /// mode. In every mode, the two temporary unknown tables are deleted at the end.
        /// </summary>
        private void CreateUnknownDistributionPortfolio(ImportWorkSpace importWorkSpace, EnumImportUnknownMode importUnknownMode, ImporterErrors importErrors)
        {
            var creationStartTime = DateTime.Now;
            if (importUnknownMode == EnumImportUnknownMode.Reject)
            {
                //No action needed
            }
            else
            {
                Status = "Distributing unknown locations...";

                var unknownPortfolioParams = new PortfolioCreationParams
                {
                    Name = importWorkSpace.PortfolioName + "_unknown",
                    Resolution = EnumResolution.Postcode,
                };

                // The new portfolio gets its own exposure tables. The returned table name is what
                // the distribution, scope update and row count below act on.
                var unknownPortfolio = TreeViewItemCreator.CreateNewPortfolioEntity(unknownPortfolioParams, CancelTokenSrc);
                var unknownPortTableName = DbAccessor.CreateUniExposureTables(unknownPortfolio.Portfolio.Id, false);
                if (importUnknownMode == EnumImportUnknownMode.DistributeToPortfolio)
                {
                    DbAccessor.Exposures.UniversalDistributeUnknownPostcodes(
                        importWorkSpace.ExposureTableName, importWorkSpace.UnknownAggregateTableName, unknownPortTableName, importErrors);
                }

                var transaction = DbConn.GetTransaction();
                ExposuresAccessor.UniversalUpdateInScope(DbConn, transaction, unknownPortTableName);
                transaction.Commit();
                // The base currency is the currency counted most often across the source group's
                // cover rows, falling back to the job's target currency when none was counted. For
                // example, counts {AUD:5, NZD:2} give AUD. A tie keeps the currency first added,
                // because OrderByDescending is stable.
                _unknownDistributionCompletions.Add(new ImportCompleteOutput
                {
                    EntityId = unknownPortfolio.Portfolio.Id,
                    ReferenceTableName = unknownPortTableName,
                    ImportDuration = (DateTime.Now).Subtract(creationStartTime),
                    ImportedResolution = EnumResolution.Postcode,
                    ImportFilePath = ImportFilePath,
                    ImportStatus = EnumImportStatus.Success,
                    NoRowsImported = DbAccessor.GetRowCount(unknownPortTableName),
                    Note = "Method of distributing unknown locations: " +
                           ImportUnknownModeLookup.ToDisplayString(importUnknownMode),
                    BaseCurrency = importWorkSpace.Currencies.OrderByDescending(c => c.Value).Select(c => c.Key).FirstOrDefault() ?? _targetBaseCurrency
                });
            }

            DbAccessor.DeleteUnknownTable(importWorkSpace.UnknownAggregateTableName);
            DbAccessor.DeleteUnknownTable(importWorkSpace.UnknownAggregateTableName.ExposureToCoverTableName());
        }

        /// <summary>
        /// One completion per filter group, all given the same duration and status. The
        /// unknown-portfolio completions are added after them with their own values. Group
        /// completions always report the job's target base currency, not the counted ones.
        /// </summary>
        private IEnumerable<ImportCompleteOutput> GetImportCompletions(TimeSpan importDuration, EnumImportStatus returnStatus)
        {
            var retVal = _filterValueDict.Values.Select(v => new ImportCompleteOutput
            {
                EntityId = v.PortfolioId,
                ReferenceTableName = v.ExposureTableName,
                ImportDuration = importDuration,
                ImportedResolution = v.Resolution,
                ImportFilePath = ImportFilePath,
                ImportStatus = returnStatus,
                NoRowsImported = v.NumRows,
                BaseCurrency = _targetBaseCurrency
            }).ToList();
            retVal.AddRange(_unknownDistributionCompletions);
            return retVal;
        }

        /// <summary>
        /// For each group, resolution is validated and invalid rows are deleted. Those rows are
        /// then subtracted from both the group's count and the running total passed in, and the new
        /// total is returned. For example, a total of 100 with 4 invalid rows in group A and 1 in
        /// group B returns 95. Any group that lost rows is flagged and remembers the unknown table
        /// the validator reports, for CreateUnknownDistributionPortfolio.
        /// </summary>
        protected int ValidateAndProcessResolutions(ExposureValidator expValidator, int noRowsImported)
        {
            foreach (ImportWorkSpace importWorkSpace in _filterValueDict.Values)
            {
                importWorkSpace.RowsToInsert.Reset();
                
                FallbackResults fallbackResults = expValidator.UniversalValidateResolutionAndDeleteInvalidRows(importWorkSpace);

                importWorkSpace.NumRows -= fallbackResults.TotalInvalidRows;
                noRowsImported -= fallbackResults.TotalInvalidRows;

                if (fallbackResults.TotalInvalidRows > 0)
                {
                    importWorkSpace.HasUnknownRows = true;
                    importWorkSpace.UnknownAggregateTableName = fallbackResults.UnknownTableName;
                }
            }
            return noRowsImported;
        }

        /// <summary>
        /// Turns the group's current parsed row into one exposure row plus its cover rows. The
        /// lookup must contain '|', because Substring with an index of -1 throws. It must also name
        /// a group already created by RetrieveDataRowForFilter, and the row must carry
        /// origin_file_line, loc_id, line_of_business and bestRes.
        /// </summary>
        protected void AddRow(string filterValue)
        {
            var filterVal = filterValue.Substring(0, filterValue.IndexOf('|'));
            var row = (UniExposureRow)_filterValueDict[filterVal].CurrentRow;
            var originFileLine = Convert.ToInt32(row["origin_file_line"]);
            var curKey = (string)row.Row["loc_id"];
            // A row whose loc_id still holds the column default gets a generated id, so its cover
            // rows can be joined to it by loc_id.
            if (curKey == ColumnStore.DefaultLocId)
            {
                curKey = "rf_loc_" + _keyGenInt++;
                AddExposureRow(filterVal, row.Loc, row["line_of_business"], row.Props, row["bestRes"], curKey, originFileLine);
            }
            else
            {
                AddExposureRow(filterVal, row.Loc, row["line_of_business"], row.Props, row["bestRes"], curKey, originFileLine);
            }

            // The same curKey is passed to the cover rows, which keeps them tied to the exposure
            // row just added.
            AddCoverageRows(filterVal, row, curKey, originFileLine);
            _filterValueDict[filterVal].NumRows++;
        }

        /// <summary>
        /// Writes the cover-table rows for one location in three passes. First, one row per cover
        /// with a positive sum insured, carrying that cover's own deductible and limit. Second,
        /// rows for the location-wide deductible and limit types, with a value of 0. Third,
        /// per-peril deductible and limit rows, split across the covers in proportion to their sum
        /// insured.
        /// </summary>
        private void AddCoverageRows(string filterValue, UniExposureRow row, string curKey, int originFileLine)
        {
            var currency = Convert.ToString(row["currency"]);
            // "---" marks a missing currency. It falls back to NZD for New Zealand locations and
            // to AUD for all others.
            if (currency == "---")
            {
                currency = row.Loc.Country.ToLower() == "nz" ? "NZD" : "AUD";
            }
            // Building and contents are read without a HasKey check, so rows must have those
            // columns. Business interruption and motor default to 0 when absent.
            Dictionary<EnumCover, decimal> coverageVals = new Dictionary<EnumCover, decimal>
            {
                { EnumCover.Building, Convert.ToDecimal(row["building_sum_insured"]) },
                { EnumCover.Contents, Convert.ToDecimal(row["contents_sum_insured"]) },
                { EnumCover.BusinessInterruption, row.HasKey("business_interruption_sum_insured") ? Convert.ToDecimal(row["business_interruption_sum_insured"]) : 0M },
                { EnumCover.Motor, row.HasKey("motor_sum_insured") ? Convert.ToDecimal(row["motor_sum_insured"]) : 0M }
            };


            // The total sum insured, used below as the denominator when per-peril amounts are
            // spread across covers.
            var tsi = coverageVals.Values.Sum();
            foreach (var coverType in (EnumCover[])Enum.GetValues(typeof(EnumCover)))
            {
                // Covers with zero or negative sums produce no row. Their deductible and limit
                // columns are ignored, even if filled.
                if (coverageVals[coverType] > 0)
                {
                    decimal? ded = null;
                    decimal? lim = null;
                    var dedFieldName = coverType.GetCoverName() + "_deductible";
                    var limFieldName = coverType.GetCoverName() + "_limit";
                    if (row.HasKey(dedFieldName) && row[dedFieldName] != DBNull.Value)
                    {
                        ded = Convert.ToDecimal(row[dedFieldName]);
                    }

                    if (row.HasKey(limFieldName) && row[limFieldName] != DBNull.Value)
                    {
                        lim = Convert.ToDecimal(row[limFieldName]);
                    }
                   
                    AddCoverVal(filterValue, (byte)coverType, curKey, coverageVals[coverType], currency, originFileLine, ded, lim);
                }
            }

            string deductibleType = null;
            if (row.HasKey("deductible_type") && row["deductible_type"] != DBNull.Value)
            {
                deductibleType = Convert.ToString(row["deductible_type"]);
            }

            string limitType = null;
            if (row.HasKey("limit_type") && row["limit_type"] != DBNull.Value)
            {
                limitType = Convert.ToString(row["limit_type"]);
            }

            decimal? ws_ded = null;
            if (row.HasKey("deductible") && row["deductible"] != DBNull.Value)
            {
                ws_ded = Convert.ToDecimal(row["deductible"]);
            }

            decimal? ws_lim = null;
            if (row.HasKey("limit") && row["limit"] != DBNull.Value)
            {
                ws_lim = Convert.ToDecimal(row["limit"]);
            }

            // Matching is case-insensitive against the enum names. When both types name the same
            // value, one row carries both amounts and the loop stops. Otherwise each matching type
            // gets its own row with only its amount. For example, deductible type "X" with limit
            // type "Y" gives two rows, while both set to "X" gives one.
            foreach (var p in (EnumDeductibleLimitType[])Enum.GetValues(typeof(EnumDeductibleLimitType)))
            {
                if (
                    p.ToString().ToLower() == deductibleType?.ToLower()
                    && p.ToString().ToLower() == limitType?.ToLower()
                    )
                {
                    AddCoverVal(filterValue, (byte) p, curKey, 0, currency, originFileLine, ws_ded, ws_lim);
                    break;
                }

                if (p.ToString().ToLower() == limitType?.ToLower())
                {
                    AddCoverVal(filterValue, (byte)p, curKey, 0, currency, originFileLine, null, ws_lim);
                }

                if (p.ToString().ToLower() == deductibleType?.ToLower())
                {
                    AddCoverVal(filterValue, (byte)p, curKey, 0, currency, originFileLine, ws_ded, null);
                }
            }

            // Negative peril values are skipped, so only real perils are looked for in the input.
            foreach (var p in ((EnumPeril[])Enum.GetValues(typeof(EnumPeril))).Where(p => (int)p >= 0))
            {
                decimal? ded = null;
                decimal? lim = null;
                var dedFieldName = p.GetPerilName() + "_deductible";
                var limFieldName = p.GetPerilName() + "_limit";
                if (row.HasKey(dedFieldName) && row[dedFieldName] != DBNull.Value)
                {
                    ded = Convert.ToDecimal(row[dedFieldName]);
                }

                if (row.HasKey(limFieldName) && row[limFieldName] != DBNull.Value)
                {
                    lim = Convert.ToDecimal(row[limFieldName]);
                }

                // A peril is written only if it has a positive deductible or any limit value,
                // including a limit of 0.
                if ((!ded.HasValue || ded <= 0) && !lim.HasValue) continue;

                //If building cover
                if (coverageVals[EnumCover.Building] > 0)
                {
                    AddExceptionFinancialConditions(filterValue, EnumCover.Building, curKey, coverageVals[EnumCover.Building], currency, p, ded, lim, tsi,
                        originFileLine);
                }
                
                //If contents cover
                if (coverageVals[EnumCover.Contents] > 0)
                {
                    AddExceptionFinancialConditions(filterValue, EnumCover.Contents, curKey, coverageVals[EnumCover.Contents], currency, p, ded, lim, tsi,
                        originFileLine);
                }

                //If BI
                if (coverageVals[EnumCover.BusinessInterruption] > 0)
                {
                    AddExceptionFinancialConditions(filterValue, EnumCover.BusinessInterruption, curKey, coverageVals[EnumCover.BusinessInterruption],
                        currency, p, ded, lim, tsi, originFileLine);
                }

                //If Motor
                if (coverageVals[EnumCover.Motor] > 0)
                {
                    AddExceptionFinancialConditions(filterValue, EnumCover.Motor, curKey, coverageVals[EnumCover.Motor], currency, p, ded, lim, tsi, originFileLine);
                }
            }
        }

        /// <summary>
        /// Pro-rates a peril deductible and limit onto one cover by value / tsi. For example, a
        /// building of 300 and contents of 100 give a tsi of 400, so a deductible of 1000 becomes
        /// 750 on building and 250 on contents. The row has no "value" column set, and unlike
        /// AddCoverVal it does not add to the currency counts. tsi is positive here because callers
        /// only pass covers with a positive value.
        /// </summary>
        private void AddExceptionFinancialConditions(
            string filterValue, EnumCover coverType, string locId, decimal value, string currency, EnumPeril peril, decimal? ded, decimal? limit, decimal tsi,
            int fileLine)
        {
            var dr = _filterValueDict[filterValue].CoverRowsToInsert.NewRow();
            dr["loc_id"] = locId;
            dr["cover_id"] = coverType;
            dr["peril_id"] = (int)peril;
            dr["currency"] = currency;
            if (ded != null)
            {
                dr["deductible"] = ded * value / tsi;
            }

            if (limit != null)
            {
                dr["limit"] = limit * value / tsi;
            }
            
            dr["origin_file_line"] = fileLine;

            _filterValueDict[filterValue].CoverRowsToInsert.Rows.Add(dr);
        }

        /// <summary>
        /// Buffers one cover row and counts its currency for the group. Deductible and limit
        /// columns are left unset when the argument is null. The counts, including those from the
        /// zero-value deductible/limit type rows, decide the unknown portfolio's base currency.
        /// </summary>
        private void AddCoverVal(string filterValue, byte coverType, string locId, decimal value, string currency,
            int fileLine, decimal? ded, decimal? lim)
        {
            var dr = _filterValueDict[filterValue].CoverRowsToInsert.NewRow();
            dr["loc_id"] = locId;
            dr["cover_id"] = coverType;
            dr["value"] = value;
            dr["currency"] = currency;
            if (ded != null)
            {
                dr["deductible"] = ded;
            }
            if (lim != null)
            {
                dr["limit"] = lim;
            }
            
            dr["origin_file_line"] = fileLine;

            if (!_filterValueDict[filterValue].Currencies.ContainsKey(currency))
            {
                _filterValueDict[filterValue].Currencies.Add(currency, 0);
            }
            _filterValueDict[filterValue].Currencies[currency]++;

            _filterValueDict[filterValue].CoverRowsToInsert.Rows.Add(dr);
        }

        /// <summary>
        /// Maps a parsed location onto the exposure table's resolution column pairs: address,
        /// medium, fine, zone and large. The row and its props JSON are buffered in the group's
        /// RowsToInsert. bestRes must be a boxed EnumResolution, since it is unboxed as one.
        /// </summary>
        private void AddExposureRow(string filterValue, LocationParse loc, object lob, LocationProperties props, object bestRes, string locId, int fileLine)
        {
            var dr = _filterValueDict[filterValue].RowsToInsert.NewRow();
            dr["loc_id"] = locId;
            if (loc.Lat.HasValue) dr["latitude"] = loc.Lat;
            if (loc.Long.HasValue) dr["longitude"] = loc.Long;
            dr["country_code"] = loc.Country;
            dr["lob_id"] = (int) (byte) LineOfBusinessLookup.GetLineOfBusinessEnum(Convert.ToString(lob));
            dr["best_res"] = (byte) (EnumResolution) bestRes;
            if (loc.State != null)
            {
                // State values longer than three characters are taken as full names and replaced
                // by the closest known state code. If no match is found, the raw text is kept.
                if (loc.State.Length > 3)
                {
                    var stateCode = ClosestString.ClosestState(loc.State);

                    if (stateCode != null)
                    {
                        loc.State = stateCode;
                    }
                }
                dr["state"] = loc.State;
            }

            // For Japan, a code below 100 is stored as a prefecture in the medium slot, and
            // anything larger goes into the fine slot.
            if (loc.Country == "jp" && loc.Code.HasValue)
            {
                if (loc.Code < 100)
                {
                    dr["med_type"] = (byte)EnumResolution.Prefecture;
                    dr["med_id"] = loc.Code;
                }
                else
                {
                    dr["fine_type"] = (byte)EnumResolution.PrefectureFine;
                    dr["fine_id"] = loc.Code;
                }
            }
            if (loc.AddressId != null)
            {
                // Address ids are tagged as Australian for "au" and as New Zealand for every other
                // country.
                dr["address_type"] = loc.Country == "au"
                    ? (byte) ImportResolution.AU_ADDID
                    : (byte) ImportResolution.NZ_ADDID;
                dr["address_id"] = loc.AddressId;
            }

            // This runs after the Japan branch, so a postcode overwrites a prefecture already
            // placed in the medium slot.
            if (loc.Postcode.HasValue)
            {
                dr["med_type"] = (byte)EnumResolution.Postcode; // medium - postcode
                dr["med_id"] = loc.Postcode;
            }

            if (loc.Cresta.HasValue)
            {
                dr["zone_type"] = (byte)EnumResolution.Zone;
                dr["zone_id"] = loc.Cresta;
            }

            if (loc.IcaZone.HasValue)
            {
                dr["lrg_type"] = (byte)EnumResolution.IcaZone;
                dr["lrg_id"] = loc.IcaZone;
            }

            // Null properties are left out of the JSON, so only the attributes actually supplied
            // are stored.
            dr["props"] = JsonConvert.SerializeObject(props,
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

            dr["origin_file_line"] = fileLine;
            _filterValueDict[filterValue].RowsToInsert.Rows.Add(dr);
        }

        /// <summary>
        /// Implemented by each type of exposure importer.  This inserts the rows returned by GetNextRow
        /// </summary>
        /// <param name="cancelToken">Used as a signal for the import progress to cancel</param>
        /// <returns>An appropriate status</returns>
        protected abstract EnumImportStatus InsertDataIntoTables(System.Threading.CancellationToken cancelToken);

        /// <summary>
        /// Flushes each group's buffered exposure rows and then its cover rows into the matching
        /// tables, clearing each buffer after its insert. Subclasses can call this repeatedly to
        /// insert in batches.
        /// </summary>
        protected void InsertAllDataTables()
        {
            foreach (var importWorkSpace in _filterValueDict.Values)
            {
                InsertExposureRows(importWorkSpace.ExposureTableName, importWorkSpace.RowsToInsert);
                importWorkSpace.RowsToInsert.Clear();
                InsertExposureRows(importWorkSpace.ExposureTableName.ExposureToCoverTableName(), importWorkSpace.CoverRowsToInsert);
                importWorkSpace.CoverRowsToInsert.Clear();
            }
        }

        /// <summary>
        /// The row must be a UniExposureRow. The resolution stored under "bestRes" is what AddRow
        /// later passes on as best_res.
        /// </summary>
        protected void SetResolutionColumnFromParsed(LocationParse parsedLoc, EnumResolution resolution, IRowStore validRow)
        {
            var parsedRow = (UniExposureRow)validRow;
            parsedRow.Loc = parsedLoc;
            parsedRow["bestRes"] = resolution;
        }

        /// <summary>
        /// The first time a filter value is seen, a portfolio is created. It is named after the
        /// import, with " _ " and the filter value appended unless the lookup holds the default
        /// filter value. Its exposure and cover tables are then created, and empty DataTables are
        /// shaped from their schemas, so that NewRow in the Add methods yields matching columns.
        /// Every call, new group or not, replaces the group's CurrentRow with an empty row, so a
        /// row must be consumed by AddRow before the next call for that group.
        /// </summary>
        protected IRowStore RetrieveDataRowForFilter(string filterLookup, EnumResolution resolution)
        {
            var dictKey = filterLookup.Substring(0, filterLookup.IndexOf('|'));
            if (!_filterValueDict.ContainsKey(dictKey))
            {
                var portName = ImportBaseName;
                if (filterLookup.IndexOf(Constants.DefaultImportFilterColumnValue, StringComparison.Ordinal) == -1)
                {
                    portName += " _ " + dictKey;
                }

                var portfolioCreationResults = TreeViewItemCreator.CreateNewPortfolioEntity(new PortfolioCreationParams { Name = portName, Resolution = resolution }, CancelTokenSrc);
                var importWorkSpace = new ImportWorkSpace
                {
                    ExposureTableName = DbAccessor.CreateUniExposureTables(portfolioCreationResults.Portfolio.Id, false),
                    PortfolioId = portfolioCreationResults.Portfolio.Id,
                    PortfolioName = portfolioCreationResults.Portfolio.Label, Resolution = resolution,
                    Currencies = new Dictionary<string, int>()
                };
                using (var sda = DbConn.GetSelectAdapter("SELECT * FROM " + importWorkSpace.ExposureTableName))
                {
                    importWorkSpace.RowsToInsert = new DataTable();
                    sda.FillSchema(importWorkSpace.RowsToInsert, SchemaType.Mapped);
                }
                using (var sda = DbConn.GetSelectAdapter("SELECT * FROM " + importWorkSpace.ExposureTableName.ExposureToCoverTableName()))
                {
                    importWorkSpace.CoverRowsToInsert = new DataTable();
                    sda.FillSchema(importWorkSpace.CoverRowsToInsert, SchemaType.Mapped);
                }
                _filterValueDict.Add(dictKey, importWorkSpace);

                AddProgressReporter(portfolioCreationResults.ProgressReporter);
              
                RefreshStatus();
            }            
            // The resolution only takes effect for a new group. Later calls with a different
            // resolution leave the portfolio's resolution unchanged.
            _filterValueDict[dictKey].CurrentRow = new UniExposureRow
            {
                Row = new Dictionary<string, object>(),
            };
            return _filterValueDict[dictKey].CurrentRow;
        }

        /// <summary>
        /// Checks whether the header is valid for an exposure file
        /// </summary>
        /// <param name="header">The raw string representing the exposure file's header</param>
        /// <param name="delimiter">The column delimiter for this file</param>
        /// <returns>Any detected categories of format error</returns>
        public static EnumInputFormatErrors CheckHeaderFormat(string header, char delimiter)
        {
            var columns = GetColumns(header, delimiter);

            return ExposureValidator.CheckColumns(columns);
        }
    }

    /// <summary>
    /// A parsed input row stored as a column-name dictionary. Column values recognised by
    /// ColumnStore are mirrored into typed location properties as they are set.
    /// </summary>
    public class UniExposureRow : IRowStore
    {
        public LocationParse Loc;
        public LocationProperties Props;
        public Dictionary<string, object> Row;

        public UniExposureRow()
        {
            Loc = new LocationParse();
            Props = new LocationProperties();
        }

        /// <summary>
        /// The getter throws on a missing column, so optional columns are tested with this first.
        /// </summary>
        public bool HasKey(string index)
        {
            return Row.ContainsKey(index);
        }

        public object this[string index]
        {
            get { return Row[index]; }
            // The setter adds or replaces the value. Then, if the column has an input format and
            // the value is not null or DBNull, it passes the value to the matching typed setter on
            // Props. The cast is an unboxing, so the value must already be boxed as exactly
            // decimal, int or bool, as the format's TargetType says.
            set
            {
                if (!Row.ContainsKey(index))
                {
                    Row.Add(index, value);
                }
                else
                {
                    Row[index] = value;
                }
                var inputFormat = ColumnStore.OtherColumnInputFormat(index);
                if (inputFormat != null && value != null && value != DBNull.Value)
                {
                    if (inputFormat.TargetType == typeof(decimal)) inputFormat.LocPropertyDecimalSetter?.Invoke(Props, (decimal)value);
                    if (inputFormat.TargetType == typeof(int)) inputFormat.LocPropertyIntSetter?.Invoke(Props, (int)value);
                    if (inputFormat.TargetType == typeof(bool)) inputFormat.LocPropertyBoolSetter?.Invoke(Props, (bool)value);
                }
            }
        }
    }

    /// <summary>
    /// Result of one Import call. ImportCompletions holds one entry per portfolio created,
    /// including unknown-location portfolios.
    /// </summary>
    public class ImportCompleteAggregateOutput
    {
        public string ImportSummary { get; set; }
        public EnumImportStatus ImportStatus { get; set; }
        public TimeSpan ImportDuration { get; set; }
        public int NoRowsImported { get; set; }
        public ImporterErrors ErrorRows { get; set; }
        public string ImportFilePath { get; set; }
        public string ImportBaseName { get; set; }
        public string ErrorInfo { get; set; }
        public IEnumerable<ImportCompleteOutput> ImportCompletions { get; set; }
    }

    public class ImportCompleteOutput
    {
        public long EntityId { get; set; }
        public EnumImportStatus ImportStatus { get; set; }
        public TimeSpan ImportDuration { get; set; }
        public int NoRowsImported { get; set; }
        public EnumResolution ImportedResolution { get; set; }
        public string ReferenceTableName { get; set; }
        public string ImportFilePath { get; set; }
        public string Note { get; set; }
        public string BaseCurrency { get; set; }
        public int ImportedResultsSimYears { get; set; }
        public string SerialisedSettings { get; set; }
    }

    /// <summary>
    /// Per-filter-value import state, built in RetrieveDataRowForFilter and shared by the Add
    /// methods, validation, flushing and the post-insert stages of Import.
    /// </summary>
    public class ImportWorkSpace
    {
        public long PortfolioId { get; set; }
        public string ExposureTableName { get; set; }
        public string PortfolioName { get; set; }
        /// <summary>
        /// Rows added by AddRow, less the rows removed by ValidateAndProcessResolutions.
        /// </summary>
        public int NumRows { get; set; }
        public DataTable RowsToInsert { get; set; }
        public DataTable CoverRowsToInsert { get; set; }
        public IRowStore CurrentRow { get; set; }
        public bool HasUnknownRows { get; set; }
        public string UnknownAggregateTableName { get; set; }
        /// <summary>
        /// Counts of cover rows per currency code, filled by AddCoverVal.
        /// </summary>
        public Dictionary<string, int> Currencies { get; set; }
        public EnumResolution Resolution { get; set; }
    }
}
