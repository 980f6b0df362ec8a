/*
 * Reads and maintains SQL Server data for exposures, losses, reinsurance structures and currency
 * rates by building T-SQL strings and running them through the DbConn inherited from AccessorBase.
 * Most amounts are converted by joining a rate table (base_currency, result_rates or
 * result_pack_rates), and where a base currency is given they are also divided by that currency's
 * rate. Costly derived views are stored with SELECT INTO under the source table name plus a
 * suffix. They are reused while that table exists and dropped by the matching Invalidate method.
 * Table creation and deletion go to Creator, often inside a transaction opened and committed here.
 * SetupCoverGrossColumns must run before any builder that reads _coverGrossColumns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.EFModel;
using Risk.Platform.Logic;
using NLog;

namespace Risk.Platform.DbAccess.Accessors
{
	/// <summary>
	/// Handles Database access for session and shared/reference data
	/// </summary>
	public partial class Accessor : AccessorBase, IAccessor
	{
		/// <summary>
		/// Companion accessors built in the constructor from the same ConduitService this accessor
		/// receives.
		/// </summary>
		public ExposuresAccessor Exposures;
		public LicensesAccessor Licenses;
		/// <summary>
		/// Taken from DbConn in the constructor. Table creation, deletion and summary-table
		/// building are handed to it, several of them inside a transaction that this class opens
		/// and commits.
		/// </summary>
		private readonly Creator _creator;

		/// <summary>
		/// Command timeout in seconds, the ADO.NET CommandTimeout unit, used for most reads and
		/// FillDataTable calls here. LocId breakdowns use 3000 instead.
		/// </summary>
		private const int DelayedViewTimeOut = 300;
		/// <summary>
		/// Timeout in seconds for statements that build or drop whole tables, such as the SELECT
		/// INTO cache builders.
		/// </summary>
		protected const int LongNonQueryTimeout = 10000;

		/// <summary>
		/// Extra per-cover gross column names carried through loss queries. The list stays empty
		/// unless SetupCoverGrossColumns finds ReportLossByCover set. It is instance state, so the
		/// setup call must come before any builder that loops over it in the same flow.
		/// </summary>
		private List<string> _coverGrossColumns;
		/// <summary>
		/// Appended to an aggregate event-loss table name to name its ranked event cache.
		/// CreateAggregateEventLossCache builds that cache and InvalidateAggregateEventLossCache
		/// drops it.
		/// </summary>
		internal const string AggEvtCacheSuffix = "_agevtc";

		/// <summary>
		/// Static, so the single list loaded by CurrenciesList is shared by every Accessor in the
		/// process and is not reloaded once set.
		/// </summary>
		private static List<CurrencyRate> _currenciesList;

		/// <summary>
		/// Ends the names made by AalBreakdownCacheTableName for the per-region AAL breakdown
		/// caches.
		/// </summary>
		internal const string AalBreakdownCacheSuffix = "_aalbc";

		/// <summary>
		/// Suffix of the per-year cache built by CreateAnnualAggregateCache and read by
		/// AnnualWithSql for multi-peril results.
		/// </summary>
		internal const string AnnAggCacheSuffix = "_aagc";

		/// <summary>
		/// Suffix of the ranked breakdown graph cache built by CreateAnnualAggregateGraphCache.
		/// </summary>
		internal const string GraphAggCacheSuffix = "_angraphc";

		/// <summary>
		/// Row cap for the two GetUnmatched...LocIds list queries. The matching count queries are
		/// not capped.
		/// </summary>
		private int MaxUnMatchedRecords = 15;

		/// <summary>
		/// Per country code, the resolutions that FillResolutionFromAddressId fills by address
		/// lookup, which walks the keys of the inner map. A country code missing here throws
		/// KeyNotFoundException.
		/// </summary>
		private readonly Dictionary<string, Dictionary<EnumResolution, string>> _addressIdTableNames
			= new Dictionary<string, Dictionary<EnumResolution, string>>
			  {
				  {
					  "au", new Dictionary<EnumResolution, string>
							{
								{EnumResolution.Latitude, "latitude"}, 
								{EnumResolution.Longitude, "longitude"}, 
								{EnumResolution.Postcode, "postcode"}, 
								{EnumResolution.State, "state"}, 
								{EnumResolution.Cresta, "cresta"}, 
								{EnumResolution.IcaZone, "ica_zone"}, 
								{EnumResolution.Catchment, "catchment_id"}
							}
					  }, 
				  {
					  "nz", new Dictionary<EnumResolution, string>
							{
								{EnumResolution.Latitude, "latitude"}, 
								{EnumResolution.Longitude, "longitude"}, 
								{EnumResolution.Postcode, "postcode"}, 
								{EnumResolution.Cresta, "cresta"}, 
								{EnumResolution.Beehive50Km, "beehive_50km"}
							}
					  }
			  };

		/// <summary>
		/// Per country, the SRID passed to STPointFromText when building points from latitude and
		/// longitude. It also gives, for each resolution FillResolutionFromLatLong fills, the
		/// boundary table in that country's model database.
		/// </summary>
		private readonly Dictionary<string, GeoTableInfo> _geoTableNames = new Dictionary<string, GeoTableInfo>
		  {
			  {
				  "au", 
				  new GeoTableInfo
				  {
					  Srid = 4283, 
					  Tables = new Dictionary<EnumResolution, string>
							   {
								   {EnumResolution.Postcode, "postcodes"}, 
								   {EnumResolution.Cresta, "crestas"}, 
								   {EnumResolution.IcaZone, "ica_zones"}, 
								   {EnumResolution.State, "states"}, 
								   {EnumResolution.Catchment, "catchments"}, 
							   }
				  }
			  }, 
			  {
				  "nz", 
				  new GeoTableInfo
				  {
					  Srid = 4326, 
					  Tables = new Dictionary<EnumResolution, string>
							   {
								   {EnumResolution.Postcode, "postcodes"}, 
								   {EnumResolution.Cresta, "crestas"}, 
								   {EnumResolution.Beehive50Km, "beehive"}
							   }
				  }
			  }
		  };

		/// <summary>
		/// The base constructor supplies DbConn, so the creator can only be taken from it after
		/// base construction.
		/// </summary>
		public Accessor(ConduitService conduitService)
			: base(conduitService)
		{
			_creator = Creator.Get(DbConn);
			Exposures = new ExposuresAccessor(conduitService);
			Licenses = new LicensesAccessor(conduitService);
		}

		/// <summary>
		/// Builds the detail panel for one region at the filter's resolution. It totals value,
		/// deductible and limit per country, cover and peril from the aggregate table, converts
		/// them into baseCurrency and formats each as a currency line.
		/// </summary>
		public ExposureDetailsView GetUniExposureSummaryDetail(
			string exposureTableName, ExposureFilterParams filterParams, string baseCurrency, string reg_id)
		{
			var exposureDetailsView = new ExposureDetailsView 
										  {
											  Covers = new List<CoverDetailsView>()
										  };

			// Every converted sum is divided by the base currency's rate after each amount is
			// multiplied by its own currency's rate. Example: 100 units at rate 0.5 with a base
			// rate of 0.25 gives 100*0.5/0.25 = 200 in base currency.
			var baseRate = 0.0;
			using (var comm1 = DbConn.GetCommand("select rate from base_currency where currency = '" + SqlText(baseCurrency) + "'"))
			{
				baseRate = Convert.ToDouble(comm1.ExecuteScalar());
			}

			exposureDetailsView.LocId = reg_id;
			exposureDetailsView.UsingResolution = ResolutionLookup.ToDisplayString(filterParams.Resolution);
			var sql =
				"SELECT UPPER(country_code) country_code, cover_id, peril_id, sum(value * rate)/" + baseRate + " sum_insured, sum(deductible * rate)/" + baseRate
				+ " deductible, sum(limit * rate)/" + baseRate
				+ " limit ";
			// When the cover filter is All, UniCoverFilters returns nothing and the AND that
			// follows becomes part of the JOIN ... ON condition instead of a WHERE. Either way the
			// region condition restricts the rows.
			sql = sql + " FROM "
				  + TableNameConversions.ExposureToAggregateTableName(exposureTableName, filterParams.Resolution)
				  + " e JOIN base_currency b ON b.currency = e.currency "
				  + UniCoverFilters(filterParams) + " AND "
				  +
				  ResolutionLookup.ToDbColumnName(filterParams.Resolution) + " = '" + SqlText(reg_id) + "'";
			// includeSumFilter is false because this query has no row-level sum_insured column; a
			// sum filter only makes sense on grouped totals.
			sql += UniExposureFilters(filterParams, " AND ", false);
			sql +=
				" GROUP BY country_code, cover_id, peril_id;";
			using (var command = DbConn.GetCommand(sql))
			{
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						// CountryCode is overwritten on each row, so the last row read wins.
						exposureDetailsView.CountryCode = Convert.ToString(reader["country_code"]);
						var summaryCover = new CoverDetailsView
											   {
												   CoverLine = CoverLookup.ToDisplayString((EnumCover)Convert.ToByte(reader["cover_id"]))
											   };
						// The locale comes from the base currency because every sum here is
						// already converted into it. Currency.Lookup throws for a code it does not
						// hold.
						var locale = CultureInfo.CreateSpecificCulture(Currency.Lookup[baseCurrency].Locale);
						exposureDetailsView.Currency = baseCurrency;
						// Rows without a peril get no suffix, so their lines end in a trailing
						// space.
						var hazardName = reader["peril_id"] != DBNull.Value
											 ? "for " + PerilHelper.GetPerilName((EnumPeril)Convert.ToByte(reader["peril_id"]))
											 : string.Empty;

						if (reader["sum_insured"] != DBNull.Value)
						{
							// C0 formats as currency with no decimals in the given locale, so
							// 1234.6 prints as 1,235 with that locale's symbol and grouping.
							summaryCover.ValueLine = Convert.ToDecimal(reader["sum_insured"]).ToString("C0", locale) + " "
													 + hazardName;
						}
						if (reader["deductible"] != DBNull.Value)
						{
							summaryCover.DeductibleLine = "Deductible: " + Convert.ToDecimal(reader["deductible"]).ToString("C0", locale) + " " + hazardName;
						}
						if (reader["limit"] != DBNull.Value)
						{
							summaryCover.LimitLine = "Limit: " + Convert.ToDecimal(reader["limit"]).ToString("C0", locale) + " " + hazardName;
						}
						exposureDetailsView.Covers.Add(summaryCover);
					}
				}
			}
			return exposureDetailsView;
		}

		/// <summary>
		/// Loads one exposure line with all its cover rows. The join returns one row per cover, so
		/// exposure-level fields are reassigned from every row with the same values. Each row then
		/// adds either a cover line or a shared deductible/limit line.
		/// </summary>
		public ExposureDetailsView GetUniExposureDetail(string exposureTableName, int originFileLine, string baseCurrency)
		{
			// originFileLine is an int, so it is concatenated as a bare number without quotes.
			var sql = "SELECT * FROM " + exposureTableName + " e join " + TableNameConversions.ExposureToCoverTableName(exposureTableName) + " c on e.origin_file_line = c.origin_file_line"
			  + " where e.origin_file_line = " + originFileLine;
			var retexp = new ExposureDetailsView
						 {
							 Covers = new List<CoverDetailsView>(),
							 Finance = new SharedFinanceDetailsView()
						 };
			using (var exposureCommand = DbConn.GetCommand(sql))
			{
				using (var reader = exposureCommand.ExecuteReader())
				{
					while (reader.Read())
					{
						if (reader["address_type"] != DBNull.Value)
						{
							retexp.AddressLine = AddressLookup.ToDisplayString((EnumAddressType)Convert.ToByte(reader["address_type"])) + " : "
								   + Convert.ToString(reader["address_id"]);
						}
						if (reader["best_res"] != DBNull.Value)
						{
							retexp.UsingResolution = ResolutionLookup.ToDisplayString((EnumResolution)Convert.ToByte(reader["best_res"]));
						}
						if (reader["catchment_type"] != DBNull.Value)
						{
							retexp.CatchmentLine = ResolutionLookup.ToDisplayString((EnumResolution)Convert.ToByte(reader["catchment_type"]))
												   + " : " + Convert.ToString(reader["catchment_id"]);
						}
						retexp.CountryCode = Convert.ToString(reader["country_code"]).ToUpper();
						if (reader["fine_type"] != DBNull.Value)
						{
							retexp.FineLine = ResolutionLookup.ToDisplayString((EnumResolution)Convert.ToByte(reader["fine_type"])) + " : "
											   + Convert.ToString(reader["fine_id"]);
						}
						if (reader["lrg_type"] != DBNull.Value)
						{
							retexp.LrgLine = ResolutionLookup.ToDisplayString((EnumResolution)Convert.ToByte(reader["lrg_type"])) + " : "
											 + Convert.ToString(reader["lrg_id"]);
						}
						if (reader["med_type"] != DBNull.Value)
						{
							retexp.MedLine = ResolutionLookup.ToDisplayString((EnumResolution)Convert.ToByte(reader["med_type"])) + " : "
											 + Convert.ToString(reader["med_id"]);
						}
						if (reader["zone_type"] != DBNull.Value)
						{
							retexp.ZoneLine = ResolutionLookup.ToDisplayString((EnumResolution)Convert.ToByte(reader["zone_type"])) + " : "
											  + Convert.ToString(reader["zone_id"]);
						}
						if (reader["latitude"] != DBNull.Value && reader["longitude"] != DBNull.Value)
						{
							retexp.LatLongLine = Convert.ToDouble(reader["latitude"]) + ", " + Convert.ToDouble(reader["longitude"]);
						}
						retexp.LobLine = LineOfBusinessLookup.ToDisplayString((EnumLineOfBusiness)Convert.ToByte(reader["lob_id"]));
						retexp.LocId = Convert.ToString(reader["loc_id"]);
						retexp.Modelled = Convert.ToInt32(reader["modelled"]);
						retexp.OriginFileLine = Convert.ToInt32(reader["origin_file_line"]);
						retexp.Props = Convert.ToString(reader["props"]);
						retexp.State = Convert.ToString(reader["state"]);
						var currency = Convert.ToString(reader["currency"]);
						// Formatting here uses each row's own currency, whereas the summary shows
						// converted totals in the base currency.
						var locale = CultureInfo.CreateSpecificCulture(Currency.Lookup[currency].Locale);
						var testCover = Convert.ToByte(reader["cover_id"]);
						// Codes are classified by membership. EnumCover values become cover lines,
						// EnumDeductibleLimitType values fill the shared finance lines, and any
						// other code is skipped. The byte[] cast of Enum.GetValues relies on both
						// enums having byte as their underlying type.
						if (((byte[])Enum.GetValues(typeof(EnumCover))).Contains(testCover))
						{
							var uniExpCov = new CoverDetailsView
											{
												CoverLine = CoverLookup.ToDisplayString((EnumCover)testCover)
											};
							retexp.Currency = currency;
							retexp.BaseCurrency = baseCurrency;
							var hazardName = reader["peril_id"] != DBNull.Value
												 ? "for " + PerilHelper.GetPerilName((EnumPeril)Convert.ToByte(reader["peril_id"]))
												 : string.Empty;

							if (reader["value"] != DBNull.Value)
							{
								uniExpCov.ValueLine = Convert.ToDecimal(reader["value"]).ToString("C0", locale) + " "
													  + hazardName;
							}
							if (reader["deductible"] != DBNull.Value)
							{
								uniExpCov.DeductibleLine = "Deductible: " + Convert.ToDecimal(reader["deductible"]).ToString("C0", locale) + " " + hazardName;
							}
							if (reader["limit"] != DBNull.Value)
							{
								uniExpCov.LimitLine = "Limit: " + Convert.ToDecimal(reader["limit"]).ToString("C0", locale) + " " + hazardName;
							}
							retexp.Covers.Add(uniExpCov);
						}
						else
						{
							// A later shared deductible or limit row replaces the text written by
							// an earlier one.
							if (((byte[])Enum.GetValues(typeof(EnumDeductibleLimitType))).Contains(testCover))
							{
								if (!reader["deductible"].Equals(DBNull.Value))
								{
									retexp.Finance.SharedDeductibleLine = "Shared Deductible: "
																		  +
																		  Convert.ToDecimal(reader["deductible"])
																				 .ToString("C0", locale)
																		  + " ("
																		  +
																		  EnumDeductibleLimitTypeUtil
																			  .GetDeductibleLimitTypeName(
																				  (EnumDeductibleLimitType)
																				  testCover) + ")";
								}
								if (!reader["limit"].Equals(DBNull.Value))
								{
									retexp.Finance.SharedLimitLine = "Shared Limit: "
																	 + Convert.ToDecimal(reader["limit"]).ToString("C0", locale)
																	 + " ("
																	 +
																	 EnumDeductibleLimitTypeUtil
																		 .GetDeductibleLimitTypeName(
																			 (EnumDeductibleLimitType)testCover)
																	 + ")";
								}
							}
						}
					}
				}
			}
			return retexp;
		}

		/// <summary>
		/// Counts exposure lines joined to their per-line cover totals. The inner join drops lines
		/// with no cover passing UniCoverFilters. The WHERE from UniExposureFilters can test
		/// sum_insured because the gc sub-select supplies it per line.
		/// </summary>
		public int GetUniExposureDataTableNumRows(string exposureTableName, string baseCurrency, ExposureFilterParams filterParams)
		{
			var sql =
				"SELECT count(*) FROM " + exposureTableName + @" e
				  join (
				  select sum(value * rate)/(select rate from base_currency where currency = '" + SqlText(baseCurrency) + "') sum_insured, count(*) num_covers, origin_file_line from " + TableNameConversions.ExposureToCoverTableName(exposureTableName)
				  + @" c 
				  join base_currency b on b.currency = c.currency " + UniCoverFilters(filterParams)
				  +
				  @" group by origin_file_line) gc on e.origin_file_line = gc.origin_file_line";
			sql += UniExposureFilters(filterParams, " where ", true);

			object result;
			using (var command = DbConn.GetCommand(sql))
			{
				command.CommandTimeout = DelayedViewTimeOut;
				result = command.ExecuteScalar();
			}

			// ExecuteScalar gives null only when no row comes back; COUNT itself yields 0 on an
			// empty set.
			if (result == null)
				return 0;
			return Convert.ToInt32(result);
		}

		/// <summary>
		/// Counts groups at the requested resolution: regions, or region and line of business when
		/// that filter is set. LocId, or an unset resolution (0), falls back to the per-line count.
		/// </summary>
		public int GetUniExposureSummaryDataTableNumRows(string exposureTableName, string baseCurrency, ExposureFilterParams filterParams)
		{
			if (filterParams.Resolution == EnumResolution.LocId || filterParams.Resolution == 0)
				return GetUniExposureDataTableNumRows(exposureTableName, baseCurrency, filterParams);

			// Makes sure the per-resolution aggregate table read below exists before it is
			// queried.
			_creator.CreateUniExposureSummaryTable(exposureTableName, filterParams.Resolution);
			
			var sql = "SELECT count(*) ";
			sql += " FROM ( SELECT " + ResolutionLookup.ToDbColumnName(filterParams.Resolution) + LoBFilterForSelect(filterParams, ", ");
			sql +=
				" , SUM(value * rate)/(SELECT rate FROM base_currency WHERE currency = '" + SqlText(baseCurrency) +
				"') sum_insured, COUNT(DISTINCT cover_id) num_covers ";
			sql += " FROM "
				   + TableNameConversions.ExposureToAggregateTableName(exposureTableName, filterParams.Resolution)
				   + " e ";
			sql += " JOIN base_currency b ON b.currency = e.currency ";
			sql += UniCoverFilters(filterParams);
			sql += UniExposureFilters(filterParams, " AND ", false);
			// The GROUP BY must add lob_id exactly when LoBFilterForSelect emits its lob_id CASE.
			// Otherwise SQL Server rejects the non-aggregated column.
			sql += " GROUP BY " + ResolutionLookup.ToDbColumnName(filterParams.Resolution) + (filterParams.LineOfBusiness == 0 ? " " : ", lob_id") + ") t ";
			// sum_insured exists only after grouping, so its filter goes on the outer query.
			sql += SumInsuredFilter(filterParams, " WHERE ");
			object result;
			using (var command = DbConn.GetCommand(sql))
			{
				command.CommandTimeout = DelayedViewTimeOut;
				result = command.ExecuteScalar();
			}

			if (result == null)
				return 0;
			return Convert.ToInt32(result);
		}

		/// <summary>
		/// Returns one page of exposure lines with their cover count and converted sum insured,
		/// labelling line of business and best resolution in SQL. Filtered rows are numbered by
		/// origin_file_line, rows with row_num &gt; prevLastLine are kept, and TOP(maxRecords)
		/// applies. For example, 100 and 200 return rows 201-300 of the filtered set.
		/// </summary>
		public DataTable GetUniExposureDataTable(string exposureTableName, string baseCurrency, ExposureFilterParams filterParams, int maxRecords = 100, int prevLastLine = 0)
		{
			var filterConditions = UniExposureFilters(filterParams, " where ", true);

			// Inside the cover sub-select, codes above the largest EnumCover value are excluded,
			// so they count toward neither num_covers nor sum_insured; with the All filter this
			// AND joins the ON clause. best_res picks the location text: 0 address id, 1 med_id, 2
			// zone_id, 3 lrg_id, 7 a bracketed lat/long pair. Any other value gives NULL label and
			// location.
			var sql = @"SELECT TOP(" + maxRecords + @") loc_id, line_of_business, location_type, location, country_code, num_covers, sum_insured, props, origin_file_line from 
               (SELECT e.loc_id
				  ,case when lob_id = 1 then 'Residential'
						when lob_id = 2 then 'Commercial'
						when lob_id = 3 then 'Industrial' end line_of_business
				  ,case when best_res = 0 then 'Address ID'
						when best_res = 1 then 'Postcode'
						when best_res = 2 then 'Cresta'
						when best_res = 3 then 'ICA Zone'
						when best_res = 7 then 'LatLong' end location_type
				  ,case when best_res = 0 then convert(varchar(50), address_id, 2)
						when best_res = 1 then convert(varchar(50), med_id)
						when best_res = 2 then convert(varchar(50), zone_id)
						when best_res = 3 then convert(varchar(50), lrg_id)
						when best_res = 7 then convert(varchar(50), '(' + convert(varchar(20),latitude) + ', ' + convert(varchar(20),longitude) + ')') end location
				  ,UPPER(country_code) country_code
				  ,num_covers
				  ,sum_insured
				  ,props
				  ,e.origin_file_line
				  ,ROW_NUMBER() over(order by e.origin_file_line) row_num
			  FROM " + exposureTableName + @" e
			  join (
			  select sum(value * rate)/(select rate from base_currency where currency = '" + SqlText(baseCurrency) + "') sum_insured, count(distinct cover_id) num_covers, origin_file_line from " + TableNameConversions.ExposureToCoverTableName(exposureTableName)
				  + @" c 
			  join base_currency b on b.currency = c.currency " + UniCoverFilters(filterParams) + " and cover_id <= " + ((byte[])Enum.GetValues(typeof(EnumCover))).Max()
				  +
				  @" group by origin_file_line) gc on e.origin_file_line = gc.origin_file_line " + filterConditions +
				  @") w " +
				  @" where row_num > " + prevLastLine +
				  @" order by origin_file_line";

			var dataTable = new DataTable();
			FillDataTable(sql, dataTable, DelayedViewTimeOut);
			foreach (var row in dataTable.Rows.Cast<DataRow>().Where(row => Convert.ToString(row["location_type"]) == "Address ID"))
			{
				row["location"] = Convert.ToString(row["location"]);
			}
			return dataTable;
		}

		/// <summary>
		/// Returns up to maxRecords resolution groups with converted sum insured and distinct cover
		/// count, ordered largest first; LocId defers to the line-level table. Here prevLastLine is
		/// compared with origin_file_line of the aggregate rows before grouping, not with a row
		/// number.
		/// </summary>
		public DataTable GetUniExposureSummaryDataTable(string exposureTableName, string baseCurrency, ExposureFilterParams filterParams, int maxRecords = 100, int prevLastLine = 0)
		{
			if (filterParams.Resolution == EnumResolution.LocId)
				return GetUniExposureDataTable(exposureTableName, baseCurrency, filterParams, maxRecords, prevLastLine);

			// Builds the aggregate table first if it is absent, as in the count method.
			_creator.CreateUniExposureSummaryTable(exposureTableName, filterParams.Resolution);

			var sql = "SELECT * ";
			sql += " FROM ( SELECT TOP(" + maxRecords + @")" + ResolutionLookup.ToDbColumnName(filterParams.Resolution)  + LoBFilterForSelect(filterParams, ", ");
			sql += @" , SUM(value * rate)/(SELECT rate FROM base_currency WHERE currency = '" + SqlText(baseCurrency) + @"') sum_insured, COUNT(DISTINCT cover_id) num_covers ";
			sql += " FROM "
				   + TableNameConversions.ExposureToAggregateTableName(exposureTableName, filterParams.Resolution)
				   + " e ";
			sql += " JOIN base_currency b ON b.currency = e.currency ";
			sql += UniCoverFilters(filterParams) + " AND e.origin_file_line > " + prevLastLine;
			sql += UniExposureFilters(filterParams, " AND ", false);
			sql += " GROUP BY " + ResolutionLookup.ToDbColumnName(filterParams.Resolution)  + (filterParams.LineOfBusiness == 0 ? " " : ", lob_id") + ") t ";
			sql += SumInsuredFilter(filterParams, " WHERE ") + " ORDER BY sum_insured DESC";

			var dataTable = new DataTable();
			FillDataTable(sql, dataTable, DelayedViewTimeOut);
			return dataTable;
		}

		/// <summary>
		/// Supplies the line_of_business column for grouped summaries. When a line-of-business
		/// filter is set it is a CASE over lob_id, and callers must then group by lob_id too.
		/// Otherwise it is the constant 'All'. lob_id values other than 1-3 map to NULL.
		/// </summary>
		private string LoBFilterForSelect(ExposureFilterParams filterParams, string prefix)
		{
			if (filterParams.LineOfBusiness != 0)
				return prefix + @"case when lob_id = 1 then 'Residential'
						when lob_id = 2 then 'Commercial'
						when lob_id = 3 then 'Industrial' end line_of_business ";
			return prefix + "'All' line_of_business ";
		}

		/// <summary>
		/// Returns a WHERE clause restricting cover_id, or nothing for All. Single-cover filters
		/// use the enum's numeric value directly as cover_id, so those EnumCoverFilter values must
		/// equal the stored cover codes. The combined filter takes codes 1 and 2, and any other
		/// value throws ArgumentOutOfRangeException.
		/// </summary>
		public static string UniCoverFilters(ExposureFilterParams filters)
		{
			switch (filters.CoverFilter)
			{
				case EnumCoverFilter.All:
					return string.Empty;
				case EnumCoverFilter.BuildingAndContentsCombined:
					return " WHERE (cover_id = 1 OR cover_id = 2) ";
				case EnumCoverFilter.BuildingOnly:
				case EnumCoverFilter.ContentsOnly:
				case EnumCoverFilter.BusinessInterruptionOnly:
				case EnumCoverFilter.MotorVehicleOnly:
					return " WHERE cover_id = " + (int)filters.CoverFilter;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Joins the active conditions with 'and' behind the given prefix. When none apply it
		/// returns empty, which lets callers pick WHERE or AND as the prefix. A zero line of
		/// business or zero sum insured means no filter. includeSumFilter lets grouped callers
		/// leave sum_insured to SumInsuredFilter.
		/// </summary>
		public static string UniExposureFilters(ExposureFilterParams filters, string prefix, bool includeSumFilter)
		{
			var filterConditions = new List<String>();
			if (filters.LineOfBusiness != 0)
				filterConditions.Add(" e.lob_id = " + (int)filters.LineOfBusiness);
			if (filters.SumInsured > 0 && includeSumFilter)
				filterConditions.Add(" sum_insured > " + filters.SumInsured);
			if (filters.NotAccountedForPeril != EnumPeril.Undefined)
			{
				// Each peril has a bit in the modelled column, and 2 raised to the peril's index
				// gives its mask. Index 3 gives 8, so the test is 'modelled & 8 > 0' for in-scope
				// lines or '= 0' for the rest. In T-SQL, & binds tighter than the comparison.
				var accountedIndex = (byte)Math.Pow(2, PerilHelper.GetPerilAccountedIndex(filters.NotAccountedForPeril, filters.CountryCode));
				if (filters.IsAccountedInScope)
					filterConditions.Add(" modelled & " + accountedIndex + " > 0 ");
				else
					filterConditions.Add(" modelled & " + accountedIndex + " = 0 ");
			}
			if (filterConditions.Count == 0)
				return string.Empty;
			return prefix + string.Join(" and ", filterConditions);
		}

		/// <summary>
		/// Post-grouping counterpart of the sum filter; it is empty when SumInsured is 0 or less.
		/// </summary>
		public static string SumInsuredFilter(ExposureFilterParams filters, string prefix)
		{
			if (filters.SumInsured > 0)
			{
				return prefix + " sum_insured > " + filters.SumInsured;
			}
			return string.Empty;
		}

		/// <summary>
		/// Counts distinct currency codes in the given cover table; COUNT(DISTINCT) ignores NULL
		/// currencies.
		/// </summary>
		public int GetCoverNumCurrencies(string coverTableName)
		{
			var str = "SELECT COUNT(distinct currency) FROM " + coverTableName;

			object result;
			using (var command = DbConn.GetCommand(str))
			{
				command.CommandTimeout = DelayedViewTimeOut;
				result = command.ExecuteScalar();
			}

			if (result == DBNull.Value)
				return 0;
			return Convert.ToInt32(result);
		}

		/// <summary>
		/// Plain row count of any table, run with the long read timeout.
		/// </summary>
		public int GetRowCount(string tableName)
		{
			var str = "SELECT count(*) FROM " + tableName;

			object result;
			using (var command = DbConn.GetCommand(str))
			{
				command.CommandTimeout = DelayedViewTimeOut;
				result = command.ExecuteScalar();
			}

			if (result == null)
				return 0;
			return Convert.ToInt32(result);
		}

		/// <summary>
		/// Total insured value of all covers, converted into the given currency with the same rate
		/// ratio as the summary queries. Covers whose currency is missing from base_currency drop
		/// out of the inner join. SUM over no rows is NULL and is returned as 0.
		/// </summary>
		public decimal GetTotalSumInsured(string exposureTableName, string currency)
		{
			var str = "SELECT SUM(value * rate)/(SELECT rate FROM base_currency WHERE currency = '" + SqlText(currency) + "') FROM " + TableNameConversions.ExposureToCoverTableName(exposureTableName) + " c JOIN base_currency b ON c.currency = b.currency";
			object result;
			using (var command = DbConn.GetCommand(str))
			{
				command.CommandTimeout = DelayedViewTimeOut;
				result = command.ExecuteScalar();
			}

			if (result == DBNull.Value)
				return 0;
			return Convert.ToDecimal(result);
		}

		/// <summary>
		/// Counts loss rows for the selected aggregate ids, each passed through SqlText before
		/// quoting. An empty selection produces IN (''), which matches only an empty id.
		/// </summary>
		public int GetStructureLossRowCount(string tableName, IEnumerable<string> selectedAggIds)
		{
			var str = "SELECT count(*) FROM " + tableName + @" WHERE agg_id in ('" + string.Join("','", selectedAggIds.Select(i => SqlText(i))) + "')";

			object result;
			using (var command = DbConn.GetCommand(str))
			{
				command.CommandTimeout = DelayedViewTimeOut;
				result = command.ExecuteScalar();
			}

			if (result == DBNull.Value)
				return 0;
			return Convert.ToInt32(result);
		}

		/// <summary>
		/// Builds a paged query over structure losses. Rows are numbered by agg_id then stored
		/// rank, and the page is rows startRow+1 to startRow+maxRows; 50 and 25 give rows 51-75. A
		/// negative maxRows drops the upper bound. groundup and retained are added only on request,
		/// and database..table addresses the default schema.
		/// </summary>
		public string GetStructureLossEventSqlQuery(string databaseTableName, int startRow, int maxRows, IEnumerable<EventSetDescriptor> eventSetInfo, IEnumerable<string> selectedAggIds, bool includeGroundupRetained)
		{
			var idList = "agg_id in ('" + string.Join("','", selectedAggIds.Select(i => SqlText(i))) + "')";

			var str = @"SELECT  x.event_id, x.hazard_id, UPPER(x.country_code) country_code, year_num, gross, ";
			if(includeGroundupRetained)
				str += "groundup, retained, ";
			str += "agg_id, rank gr_rank FROM (SELECT ROW_NUMBER() OVER (ORDER BY agg_id, rank ASC) AS Row, agg_id, rank, hazard_id, event_id, year_num, gross, groundup, retained, country_code FROM " + DbConn.DbConnection.Database + ".." + databaseTableName + @" WHERE " + idList + @" ) AS x WHERE  Row > " + startRow + (maxRows >= 0 ? " AND Row <= " + (startRow + maxRows) : "");

			return str;
		}

		public DataTable GetStructureLossEventDataTable(string databaseTableName, int startRow, int maxRows, IEnumerable<EventSetDescriptor> eventSetInfo, IEnumerable<string> selectedAggIds, bool includeGroundupRetained)
		{
			var str = GetStructureLossEventSqlQuery(databaseTableName, startRow, maxRows, eventSetInfo, selectedAggIds, includeGroundupRetained);

			var dataTable = new DataTable();
			FillDataTable(str, dataTable, DelayedViewTimeOut);
			return dataTable;
		}

		/// <summary>
		/// Resets the cover column list, then takes Creator's default list only when this result's
		/// saved settings ask for loss by cover.
		/// </summary>
		private void SetupCoverGrossColumns(Result res)
		{
			_coverGrossColumns = new List<string>();
			if (JsonConvert.DeserializeObject<CalculationParameters>(res.AllSettings).ReportLossByCover)
			{
				_coverGrossColumns = Creator.DefaultCoverGrossColumns;
			}
		}

		/// <summary>
		/// For a pack, a single part with ReportLossByCover is enough to add the cover columns for
		/// every part written afterwards.
		/// </summary>
		private void SetupCoverGrossColumns(ResultPack rp)
		{
			_coverGrossColumns = new List<string>();
			if (rp.ResultParts.Any(x => JsonConvert.DeserializeObject<CalculationParameters>(x.Result.AllSettings).ReportLossByCover))
			{
				_coverGrossColumns = Creator.DefaultCoverGrossColumns;
			}
		}

		/// <summary>
		/// Stores the aggregate event losses in &lt;table&gt;_agevtc. Losses are converted with the
		/// pack's rates, summed per event, year, hazard, country and sample, then numbered by gross
		/// (ties by groundup) and by groundup across all samples together. An existing cache
		/// returns at once, so rate changes only show after InvalidateAggregateEventLossCache drops
		/// it.
		/// </summary>
		public void CreateAggregateEventLossCache(string databaseTableName, int resultPackId)
		{
			var aggTableName = databaseTableName + AggEvtCacheSuffix;
			if (DbConn.TableExists(aggTableName))
				return;
			string str;
			str = @"SELECT ROW_NUMBER() OVER(ORDER BY gross DESC, groundup DESC) gr_rank, ROW_NUMBER() OVER(ORDER BY groundup DESC) gu_rank, event_id, year_num, groundup, gross 
	            , hazard_id, UPPER(country_code) country_code, sample_id
	            into " + DbConn.DbConnection.Database + ".[dbo]." + aggTableName
				  + " FROM(SELECT event_id, year_num, SUM(groundup * rate) groundup, SUM(gross * rate) gross"
				  + ", hazard_id, UPPER(country_code) country_code, sample_id" +
				  @"
	            FROM " + DbConn.DbConnection.Database + ".." + databaseTableName;
			// CurrencyRateSql aliases the loss table as l and ends with a WHERE on the pack id,
			// which is why the GROUP BY can follow directly.
			str += CurrencyRateSql(resultPackId, true, DbConn.DbConnection.Database);
			str += " group by event_id, year_num, hazard_id, UPPER(country_code), sample_id";
			str += ") g";
			using (var cmd = DbConn.GetCommand(str))
			{
				cmd.CommandTimeout = LongNonQueryTimeout;
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Drops the event cache so the next read rebuilds it with current rates.
		/// </summary>
		public void InvalidateAggregateEventLossCache(string databaseTableName)
		{
			var str = DbConn.DropTableSql(databaseTableName + AggEvtCacheSuffix);
			using (var cmd = DbConn.GetCommand(str))
			{
				cmd.CommandTimeout = LongNonQueryTimeout;
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Builds the cache if needed, then pages sample 1 by cached gross rank. It keeps gr_rank
		/// in (startRow, startRow+maxRows] and, optionally, only gross at or above grossExceeding.
		/// The ranks span all samples, so sample 1's ranks need not be consecutive.
		/// </summary>
		public string GetAggregateLossEventSqlQuery(string databaseTableName, int startRow, int maxRows, decimal grossExceeding, int resultPackId)
		{
			CreateAggregateEventLossCache(databaseTableName, resultPackId);
			var str = " SELECT event_id, year_num , hazard_id, country_code , groundup, gu_rank, gross, gr_rank FROM ";
			str += DbConn.DbConnection.Database + ".[dbo]." + databaseTableName + AggEvtCacheSuffix;
			str += @" WHERE sample_id = 1 AND gr_rank > " + startRow;
			if (maxRows >= 0)
				str += @" AND gr_rank <= " + (startRow + maxRows);
			if (grossExceeding > 0)
				str += @" AND gross >= " + grossExceeding;
			return str;
		}

		/// <summary>
		/// Builds the single-result event table in three layers. The innermost converts sample 1
		/// losses and any cover columns (NULL as 0) with the result's rates; the middle numbers
		/// events by gross then groundup; the outer keeps the gr_rank window and minimum gross.
		/// hazard_id and country_code are constants from the first event set, so an empty
		/// eventSetInfo throws. With includeEventInfo the page is joined to infoTableName on
		/// event_id before the final ORDER BY.
		/// </summary>
		public string GetLossEventSqlQuery(string databaseTableName, int startRow, int maxRows,
			IEnumerable<EventSetDescriptor> eventSetInfo, bool includeEventInfo, Result res,
			string infoTableName, decimal grossExceeding)
		{
			// Must run first, because the three column loops below read the list it sets.
			SetupCoverGrossColumns(res);
			var str =
				"SELECT h.event_id, year_num ";
			str += ", groundup, gu_rank, gross, gr_rank ";
			foreach (var coverGrossColumn in _coverGrossColumns)
			{
				str += ", " + coverGrossColumn + " ";
			}
			str += " FROM (SELECT ROW_NUMBER() OVER (ORDER BY gross DESC, groundup DESC) gr_rank, ROW_NUMBER() OVER (ORDER BY groundup DESC) gu_rank, event_id, year_num, groundup, gross " +
				"";
			foreach (var coverGrossColumn in _coverGrossColumns)
			{
				str += ", " + coverGrossColumn + " ";
			}
			str += ", hazard_id, UPPER(country_code) country_code FROM ( " +
				  "SELECT event_id, year_num, ";
			str += "groundup * rate groundup, gross * rate gross ";
			foreach (var coverGrossColumn in _coverGrossColumns)
			{
				str += ", ISNULL(" + coverGrossColumn + ", 0) * rate " + coverGrossColumn + " ";
			}
			str += ", " + (int) eventSetInfo.First().Peril + " hazard_id, '" + eventSetInfo.First().CountryCode + "' country_code ";
			str += " FROM " + DbConn.DbConnection.Database + ".." + databaseTableName;
			str += CurrencyRateSql(res.Id, false, DbConn.DbConnection.Database);
			// CurrencyRateSql leaves an open WHERE, so the sample filter is added with AND.
			str += " AND sample_id = 1) g ) h WHERE gr_rank > " + startRow;

			if (maxRows >= 0)
				str += @" AND gr_rank <= " + (startRow + maxRows);
			if(grossExceeding > 0)
				str += @" AND gross >= " + grossExceeding;
			if (includeEventInfo)
				str = " SELECT * FROM ( " + str+ ") rr JOIN " + infoTableName + " ei ON rr.event_id = ei.event_id ";

			str += " ORDER BY gr_rank";
			return str;
		}

		/// <summary>
		/// Fills one page and sets totalRows to the number of sample 1 events in the whole table
		/// whose converted gross is at or above MinGross, so a pager can size itself. With MinGross
		/// 0 that is every sample 1 event with non-negative gross.
		/// </summary>
		public DataTable GetLossEventDataTable(string databaseTableName, int startRow, int maxRows, IEnumerable<EventSetDescriptor> eventSetInfo, LossFilterParams lossFilter, Result res, string infoTableName, out int totalRows)
		{
			var str = GetLossEventSqlQuery(databaseTableName, startRow, maxRows, eventSetInfo, lossFilter.IncludeEventInfo, res, infoTableName, lossFilter.MinGross);

			var dataTable = new DataTable();
			FillDataTable(str, dataTable, DelayedViewTimeOut);

			// get number of records that satisfy criteria
			str = @"SELECT count(*) FROM " + databaseTableName + CurrencyRateSql(res.Id, false, DbConn.DbConnection.Database) + " AND sample_id = 1 AND gross * rate >= " + lossFilter.MinGross;
			using (var command = DbConn.GetCommand(str))
			{
				command.CommandTimeout = DelayedViewTimeOut;
				// COUNT(*) comes back as an int, so the direct cast holds.
				totalRows = (int)command.ExecuteScalar();
			}
			return dataTable;
		}

		/// <summary>
		/// Same contract for a result pack, read from the ranked _agevtc cache. The page query
		/// creates the cache before the count reads it.
		/// </summary>
		public DataTable GetLossEventDataTable(string databaseTableName, int startRow, int maxRows, IEnumerable<EventSetDescriptor> eventSetInfo, LossFilterParams lossFilter, ResultPack rp, string infoTableName, out int totalRows)
		{
			var sql = GetAggregateLossEventSqlQuery(databaseTableName, startRow, maxRows, lossFilter.MinGross, rp.Id);

			var dataTable = new DataTable();
			FillDataTable(sql, dataTable, DelayedViewTimeOut);

			// get number of records that satisfy criteria
			sql = @"SELECT count(*) FROM " + databaseTableName + AggEvtCacheSuffix + " WHERE sample_id = 1 AND gross >= " + lossFilter.MinGross;
			using (var command = DbConn.GetCommand(sql))
			{
				command.CommandTimeout = DelayedViewTimeOut;
				totalRows = (int)command.ExecuteScalar();
			}
			return dataTable;
		}

		/// <summary>
		/// Returns a select mapping event_id to year_num from one event set's year table, tagged
		/// with its country and hazard as literals.
		/// </summary>
		public string YearNumJoin(string countryCode, EnumPeril hazardId, string descriptorId)
		{
			return " select '" + countryCode + "' country_code, " + (int)hazardId + " hazard_id, event_id, year_num from " + EventSets.GetSpecific(hazardId, countryCode, descriptorId).YearTable;
		}

		/// <summary>
		/// One select per descriptor, combined with UNION, which also drops duplicate rows.
		/// </summary>
		public string YearNumJoin(IEnumerable<EventSetDescriptor> eventSetList)
		{
			return string.Join(" union ",
											 eventSetList.Select(es => YearNumJoin(es.CountryCode, es.Peril, es.DescriptorId)));
		}

		/// <summary>
		/// Loads currency rates on the first call and returns the same static list on every later
		/// call. GetBaseCurrencyRates instead queries the table each time.
		/// </summary>
		public List<CurrencyRate> CurrenciesList()
		{
			if (_currenciesList != null)
				return _currenciesList;
			var comm = DbConn.GetCommand("select currency, rate from base_currency");
			_currenciesList = new List<CurrencyRate>();
			using (var reader = comm.ExecuteReader())
			{
				while (reader.Read())
				{
					_currenciesList.Add(new CurrencyRate { Currency = Convert.ToString(reader["currency"]), Rate = Convert.ToDouble(reader["rate"])});
				}
			}
			return _currenciesList;
		}

		/// <summary>
		/// Mean annual gross over all positive samples: total converted gross divided by years
		/// times sample count, so 10,000 years and 5 samples divide by 50,000. isAggregate chooses
		/// pack or result rates. SUM over no rows is NULL and returns 0.
		/// </summary>
		public decimal GetAverageAnnualLoss(string eventLossTableName, int noYears, int id, bool isAggregate)
		{
			var numSampleInLossTable = GetNumSampleInLossTable(eventLossTableName);
			var sql = "SELECT SUM(GROSS * rate) / " + noYears * numSampleInLossTable + @" mean_annual_loss FROM " + eventLossTableName;
			sql += CurrencyRateSql(id, isAggregate, DbConn.DbConnection.Database) + " AND sample_id > 0";
			
			object result;
			using (var command = DbConn.GetCommand(sql))
			{
				command.CommandTimeout = DelayedViewTimeOut;
				result = command.ExecuteScalar();
			}

			if (result != DBNull.Value)
				return Convert.ToDecimal(result);
			return 0;
		}

		/// <summary>
		/// Emits ' l JOIN &lt;db&gt;..result_pack_rates c ... WHERE c.result_pack_id = id', or the
		/// result_rates/result_id form. It must follow the loss table name directly, that table
		/// becomes alias l and needs a currency column, and callers continue with AND or GROUP BY.
		/// </summary>
		private static string CurrencyRateSql(int id, bool isAggregate, string userDb)
		{
			string str;
			if (isAggregate)
			{
				str = " l JOIN " + userDb + "..result_pack_rates c ON l.currency = c.currency WHERE c.result_pack_id = " + id;
			}
			else
			{
				str = " l JOIN " + userDb + "..result_rates c ON l.currency = c.currency WHERE c.result_id = " + id;
			}
			return str;
		}

		/// <summary>
		/// Quotes a name as a T-SQL bracket identifier, doubling any closing bracket: 'a]b' becomes
		/// '[a]]b]', and null becomes '[]'.
		/// </summary>
		private static string SqlBracketName(string value)
		{
			return "[" + (value ?? string.Empty).Replace("]", "]]") + "]";
		}

		/// <summary>
		/// For each aggregate id, unconverted gross summed over every sample_id and divided by
		/// years times sample count. The id filter sits in HAVING on the grouped agg_id, so ids
		/// absent from the table yield no entry.
		/// </summary>
		public IEnumerable<AalId> GetAverageAnnualLosses(string eventLossTableName, int noYears, IEnumerable<string> idList)
		{
			var numSampleInLossTable = GetNumSampleInLossTable(eventLossTableName);
			var sql = "SELECT agg_id, SUM(GROSS) / " + noYears * numSampleInLossTable + @" mean_annual_loss " 
				+ @" FROM " + eventLossTableName + @" GROUP BY agg_id HAVING agg_id IN ('" + string.Join("','", idList.Select(i => SqlText(i))) + "')";

			var retNodes = new List<AalId>();
			var rows = GetFilledDataTable(sql, DelayedViewTimeOut).Rows;
			retNodes.AddRange(from DataRow row in rows
							  select new AalId
										 {
											 Id = Convert.ToString(row["agg_id"]),
											 Aal = Convert.ToDecimal(row["mean_annual_loss"])
										 });
			return retNodes;
		}

		/// <summary>
		/// Derives the view name by replacing every 'address' with 'postcode' (case-insensitive)
		/// and adding _vw; catchment then swaps 'postcode' for 'catchment' and adds _no_event.
		/// 'loss_address_7' gives 'loss_postcode_7_vw' and 'loss_catchment_7_vw_no_event'. Only
		/// Postcode and Catchment are accepted; others throw.
		/// </summary>
		public DataTable GetRegionalResultsDataTable(string lossTableName, EnumResolution nativeResolution, EnumResolution targetResolution)
		{
			var postcodeTableName = Regex.Replace(lossTableName, "address", "postcode", RegexOptions.IgnoreCase) + "_vw";
			switch (targetResolution)
			{
				case EnumResolution.Postcode:
					return GetPostcodeLossDataTable(postcodeTableName);
				case EnumResolution.Catchment:
					var catchmentTableName = Regex.Replace(postcodeTableName, "postcode", "catchment", RegexOptions.IgnoreCase) + "_no_event";
					return GetCatchmentLossDataTable(catchmentTableName);
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Returns the highest positive sample_id, used as the number of samples. With no positive
		/// samples it returns 0, and any exception, such as a missing table, gives 1.
		/// </summary>
		internal int GetNumSampleInLossTable(string tableName)
		{
			try
			{
				const string GetNumRealisations = "SELECT ISNULL(MAX(sample_id),0) FROM {0} WHERE sample_id > 0";
				var sql = string.Format(GetNumRealisations, tableName);
				var numSamples = 1;
				using (var command = DbConn.GetCommand(sql))
				{
					numSamples = Convert.ToInt32(command.ExecuteScalar());
				}
				return numSamples;
			}
			catch (Exception)
			{
				return 1;
			}
		}

		/// <summary>
		/// Average per sample of building and contents gross per postcode and ARI, ordered for
		/// display.
		/// </summary>
		private DataTable GetPostcodeLossDataTable(string tableName)
		{
			var numSampleInLossTable = GetNumSampleInLossTable(tableName);
			var sql = "SELECT postcode, average_recurrence_interval as ARI, SUM(building_gross)/" + numSampleInLossTable + " building_gross, SUM(contents_gross)/" + numSampleInLossTable + " contents_gross"
					  + " FROM " + tableName + " GROUP BY postcode, average_recurrence_interval order by postcode, average_recurrence_interval";
			return GetFilledDataTable(sql, DelayedViewTimeOut);
		}

		/// <summary>
		/// As the postcode version, with catchment names joined from rf_catchment in the Australian
		/// model database. Catchments without a match there are dropped by the join.
		/// </summary>
		private DataTable GetCatchmentLossDataTable(string tableName)
		{
			var numSampleInLossTable = GetNumSampleInLossTable(tableName);
			
			var sql = "SELECT c.name name, l.catchment_id catchment_id, l.average_recurrence_interval as ARI, SUM(l.building_gross)/" + numSampleInLossTable + " building_gross, SUM(l.contents_gross)/" + numSampleInLossTable + " contents_gross"
					  + " FROM " + tableName + @" l, " + DbConn.MakeMultipartIdentifier(Countries.ModelDb["au"], "rf_catchment") + @"c"
					  + " WHERE l.catchment_id = c.id GROUP BY l.catchment_id, c.name, l.average_recurrence_interval order by l.catchment_id, l.average_recurrence_interval";
			return GetFilledDataTable(sql, DelayedViewTimeOut);
		}

		private DataTable GetFilledDataTable(string sql, int timeOut = -1)
		{
			var dataTable = new DataTable();
			FillDataTable(sql, dataTable, timeOut);
			return dataTable;
		}

		/// <summary>
		/// Distinct output aggregate ids of a structure, sorted.
		/// </summary>
		public IEnumerable<string> GetAggregateIdList(string structureTableName)
		{
			var agg_sql = "select distinct agg_out_id from " + structureTableName + " order by agg_out_id";
			return GetFilledDataTable(agg_sql, DelayedViewTimeOut).Rows.Cast<DataRow>().Select(d => Convert.ToString(d["agg_out_id"])).ToList();
		}

		/// <summary>
		/// Distinct agg_id values of any loss or reference table, sorted.
		/// </summary>
		public IEnumerable<string> GetReferenceAggregateIdList(string tableName)
		{
			var agg_sql = "select distinct agg_id from " + tableName + " order by agg_id";
			return GetFilledDataTable(agg_sql, DelayedViewTimeOut).Rows.Cast<DataRow>().Select(d => Convert.ToString(d["agg_id"])).ToList();
		}

		/// <summary>
		/// Output ids that never appear as an input on another row, found with a left join and IS
		/// NULL. With rows X→Y and Y→Z, Y feeds Z and is dropped, leaving Z.
		/// </summary>
		public IEnumerable<string> GetInitialAggregateIdList(string structureTableName)
		{
			var agg_sql = " select distinct a.agg_out_id from " + structureTableName + " a left join " + structureTableName +
						" b on a.agg_out_id = b.agg_in_id where b.agg_in_id is null order by a.agg_out_id";
			return GetFilledDataTable(agg_sql, DelayedViewTimeOut).Rows.Cast<DataRow>().Select(d => Convert.ToString(d["agg_out_id"])).ToList();
		}

		/// <summary>
		/// Vertices are all location ids (is_loc 1) plus every aggregate id used as input or output
		/// (is_loc 0). UNION removes repeats, but a name used both as a location and as an
		/// aggregate appears twice with different flags.
		/// </summary>
		public IEnumerable<GraphVertexDescriptor> GetGraphVertexList(string structureTableName)
		{
			var edgeSql = "select distinct loc_id vertex_name, 1 is_loc from " + structureTableName + " where loc_id is not null "
						+ " union select distinct agg_in_id vertex_name, 0 is_loc from " + structureTableName + " where agg_in_id is not null "
						+ " union select distinct agg_out_id vertex_name, 0 is_loc from " + structureTableName;
			return GetFilledDataTable(edgeSql, DelayedViewTimeOut).Rows.Cast<DataRow>().Select(d => new GraphVertexDescriptor
			{
				Name = Convert.ToString(d["vertex_name"]),
				IsLoc = Convert.ToInt32(d["is_loc"]) == 1
			}).ToList();
		}

		/// <summary>
		/// Each edge runs from a location or input aggregate to the output aggregate of the same
		/// row. It is labelled with share times 100 plus '%' and typed by the row's method.
		/// </summary>
		public IEnumerable<GraphEdgeDescriptor> GetGraphEdgeList(string structureTableName)
		{
			var edgeSql = " select loc_id from_vertex, agg_out_id to_vertex, cast(share * 100 as varchar(10)) + '%' as label, " +
						" method as type from " + structureTableName + " where loc_id is not null " +
						" union select agg_in_id from_vertex, agg_out_id to_vertex , cast(share * 100 as varchar(10)) + '%' as label, " +
						" method as type from " + structureTableName + " where agg_in_id is not null ";
			return GetFilledDataTable(edgeSql, DelayedViewTimeOut).Rows.Cast<DataRow>().Select(d => new GraphEdgeDescriptor
			{
				FromVertex = Convert.ToString(d["from_vertex"]),
				ToVertex = Convert.ToString(d["to_vertex"]),
				Label = Convert.ToString(d["label"]),
				Type = Convert.ToString(d["type"])
			}).ToList();
		}

		public void InvalidateAggregateAalBreakdownCache(string resultPackTableName, EnumResolution targetRes, EnumResultPackBreakdown breakdownMethod)
		{
			var str = DbConn.DropTableSql(AalBreakdownCacheTableName(resultPackTableName, targetRes, breakdownMethod));
			using (var cmd = DbConn.GetCommand(str))
			{
				cmd.CommandTimeout = LongNonQueryTimeout;
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// True when the breakdown cache for this pack, resolution and method already exists.
		/// </summary>
		public bool HasCachedAggregateAalBreakdown(string resultPackTableName, EnumResolution targetRes, EnumResultPackBreakdown breakdownMethod)
		{
			return DbConn.TableExists(AalBreakdownCacheTableName(resultPackTableName, targetRes, breakdownMethod));
		}

		/// <summary>
		/// Builds the cache from one UNION ALL branch per extract, then converts with the pack's
		/// rates and sums per region, sub id and country, dividing by simulationYears. Each branch
		/// has already divided by its own sample count, so the result is a mean per simulated year.
		/// It returns at once if the table exists, whatever extracts are passed.
		/// </summary>
		private void CreateAggregateAalBreakdownCache(IEnumerable<AggregateAalInfo> extracts, int simulationYears, EnumResolution targetRes, EnumResultPackBreakdown breakdownMethod
			, string resultPackTableName, int resultPackId)
		{
			var cacheName = AalBreakdownCacheTableName(resultPackTableName, targetRes, breakdownMethod);

			if (DbConn.TableExists(cacheName))
				return;

			var str = "SELECT reg_id," +
					  @" sub_id, " +
					  @"  SUM(gross * rate)/" + simulationYears +
					  @" aal_gross , " +
					  @" SUM(groundup * rate)/" + simulationYears + @" aal_groundup," +
					  @" country_code " +
					  " INTO " + cacheName +
					  @" FROM ( ";
			str += string.Join(" UNION ALL ", extracts.Select(ai => AggregateAalBreakdownSql(breakdownMethod, ai, targetRes)));
			str += @" ) g JOIN result_pack_rates c ON g.currency = c.currency WHERE c.result_pack_id = " + resultPackId +
				   " GROUP BY reg_id, sub_id, country_code ";

			using (var cmd = DbConn.GetCommand(str))
			{
				cmd.CommandTimeout = LongNonQueryTimeout;
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// One extract's branch reads its summary table at the target resolution with sample_id
		/// &gt; 0, scales gross by the extract's weight and divides both measures by that table's
		/// sample count. sub_id is the peril number by peril, else the portfolio id. The country
		/// code is kept so the same peril in two countries stays apart.
		/// </summary>
		private string AggregateAalBreakdownSql(EnumResultPackBreakdown breakdownMethod, AggregateAalInfo ai, EnumResolution targetRes)
		{
			var numSims = (decimal) GetNumSampleInLossTable(TableNameConversions.LossToSummaryTableName(ai.LossTableName, targetRes));
			return " SELECT reg_id, " +
					(breakdownMethod == EnumResultPackBreakdown.ByPeril ? (int)ai.PerilType : ai.PortfolioId) + @" sub_id, "
					+ "'" + ai.CountryCode + @"' country_code " +
					  @", currency " +
					  @",  gross* " + ai.Weight + "/" + numSims +
					  @" gross , " +
					  @" groundup/" + numSims + @" groundup" +
					  @" FROM " + TableNameConversions.LossToSummaryTableName(ai.LossTableName, targetRes) +
					  @" WHERE sample_id > 0 ";
		}

		/// <summary>
		/// The cache name is the summary name for the resolution, then _br, the method's number and
		/// _aalbc, so each resolution and method gets its own table.
		/// </summary>
		private static string AalBreakdownCacheTableName(string resultPackTableName, EnumResolution targetRes, EnumResultPackBreakdown breakdownMethod)
		{
			return TableNameConversions.LossToSummaryTableName(resultPackTableName, targetRes) + "_br" + (int)breakdownMethod + AalBreakdownCacheSuffix;
		}

		/// <summary>
		/// Returns one result per region with AAL per group and a subtotal, then a final Total
		/// entry. Groups are portfolios, or peril models keyed by ModelId. Names come from
		/// extracts: a cached group not among them makes the lookup throw, and one portfolio id
		/// with two names makes ToDictionary throw.
		/// </summary>
		public IEnumerable<AggregateAalResult> GetAggregateAalBreakdown(IEnumerable<AggregateAalInfo> extracts
			, int simulationYears, EnumResolution targetRes, EnumResultPackBreakdown breakdownMethod, string resultPackTableName, int resultPackId)
		{
			CreateAggregateAalBreakdownCache(extracts, simulationYears, targetRes, breakdownMethod, resultPackTableName, resultPackId);
			var str = "select * from " + AalBreakdownCacheTableName(resultPackTableName, targetRes, breakdownMethod);

			var aggResultSets = new Dictionary<string, AggregateAalResult>();
			var subIds = breakdownMethod == EnumResultPackBreakdown.ByPortfolio ? extracts.Select(m => new {m.PortfolioId, m.PortfolioName}).Distinct().ToDictionary(m => m.PortfolioId, m => m.PortfolioName) : extracts.Select(m => new { m.PerilType, m.CountryCode }).Distinct().ToDictionary(ai => ModelId((int)ai.PerilType, ai.CountryCode), ai => PerilHelper.GetPerilModelName(ai.PerilType, ai.CountryCode));
			
			using (var command = DbConn.GetCommand(str))
			{
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var regId = Convert.ToString(reader["reg_id"]);
						var aalGross = Convert.ToDecimal(reader["aal_gross"]);
						var groupId = breakdownMethod == EnumResultPackBreakdown.ByPortfolio ? Convert.ToInt32(reader["sub_id"]) : ModelId(Convert.ToInt32(reader["sub_id"]), Convert.ToString(reader["country_code"]));
						var subName = subIds[groupId];

						AggregateAalResult res;
						if (!aggResultSets.ContainsKey(regId))
						{
							res = new AggregateAalResult
									  {
										  RegionId = regId,
										  RegionName = regId,
										  GroupedAals = new List<AggregateAalDatum>()
									  };
							aggResultSets.Add(regId, res);
						}
						else
						{
							res = aggResultSets[regId];
						}
						res.SubTotalAal += aalGross;
						// SingleOrDefault would throw on a repeated group; the add-if-missing step
						// below keeps each group id once per region.
						var datum = res.GroupedAals.SingleOrDefault(g => g.GroupId == groupId);
						if (datum == null)
						{
							datum = new AggregateAalDatum
										  {
											  GroupId = groupId,
											  GroupName = subName
										  };
							res.GroupedAals.Add(datum);
						}
						datum.Aal += aalGross;
					}
				}
			}
			var ret = aggResultSets.Values.ToList();

			//total row
			var totalRow = new List<AggregateAalDatum>();
			// Total entries follow the distinct ids from extracts, with the numeric id as text for
			// GroupName. A group missing from a region counts as 0 through ?. and ??.
			var aggTypeIds = extracts.Select(aa => ModelId((int) aa.PerilType, aa.CountryCode)).Distinct();
			if (breakdownMethod == EnumResultPackBreakdown.ByPortfolio)
				aggTypeIds = extracts.Select(aa => aa.PortfolioId).Distinct();
			foreach (var typeInx in aggTypeIds)
			{
				var colTotAal = ret.Sum(g => (g.GroupedAals.SingleOrDefault(ga => ga.GroupId == typeInx)?.Aal ?? 0));
				totalRow.Add(new AggregateAalDatum
				{
					Aal = colTotAal,
					GroupId = typeInx,
					GroupName = typeInx.ToString()
				});
			}
			// Total is added last, and AssembleHeaderCols relies on that by skipping the final
			// entry.
			ret.Add(new AggregateAalResult
						{
							GroupedAals = totalRow,
							RegionId = "Total",
							RegionName = "Total",
							SubTotalAal = ret.Sum(a => a.SubTotalAal)
						});

			return ret;
		}

		/// <summary>
		/// Builds the same shape without a cache. For each extract, AalBreakdownDataTable gives
		/// per-region AAL in that result's rates, gross is multiplied by the weight, and rows are
		/// grouped by peril number or portfolio id. Peril groups here use the bare peril number,
		/// not ModelId.
		/// </summary>
		public IEnumerable<AggregateAalResult> GetAggregateAalBreakdownOld(IEnumerable<AggregateAalInfo> extracts
			, int simulationYears, EnumResolution targetRes, EnumResultPackBreakdown breakdownMethod
			, string resultPackTableName, int resultPackId)
		{
			var aggResultSets = new Dictionary<string, AggregateAalResult>();
			foreach (var peril in extracts)
			{
				var dt = AalBreakdownDataTable(peril.LossTableName, targetRes, peril.ResultId, simulationYears);
				foreach (var dr in dt.Rows.Cast<DataRow>())
				{
					// AalBreakdownDataTable names the region column after the resolution enum, so
					// that name is read here.
					var regId = Convert.ToString(dr[targetRes.ToString()]);
					var aalGross = Convert.ToDecimal(dr["aal_gross"]) * peril.Weight;
					var groupId = breakdownMethod == EnumResultPackBreakdown.ByPeril ? (int)peril.PerilType : peril.PortfolioId;
					var subName = breakdownMethod == EnumResultPackBreakdown.ByPeril ? PerilHelper.GetPerilModelName(peril.PerilType, peril.CountryCode) : peril.PortfolioName;

					AggregateAalResult res;
					if (!aggResultSets.ContainsKey(regId))
					{
						res = new AggregateAalResult
								  {
									  RegionId = regId,
									  RegionName = regId,
									  GroupedAals = new List<AggregateAalDatum>()
								  };
						aggResultSets.Add(regId, res);
					}
					else
					{
						res = aggResultSets[regId];
					}
					res.SubTotalAal += aalGross;
					var datum = res.GroupedAals.SingleOrDefault(g => g.GroupId == groupId);
					if (datum == null)
					{
						datum = new AggregateAalDatum
									{
										GroupId = groupId,
										GroupName = subName
									};
						res.GroupedAals.Add(datum);
					}
					datum.Aal += aalGross;

				}
			}
			var ret = aggResultSets.Values.ToList();

			//total row
			var totalRow = new List<AggregateAalDatum>();
			var allHazardIds = extracts.Select(aa => (int)aa.PerilType);
			if (breakdownMethod == EnumResultPackBreakdown.ByPortfolio)
				allHazardIds = extracts.Select(aa => aa.PortfolioId);
			foreach (var allHazardId in allHazardIds)
			{
				var colTotAal = ret.Sum(g => (g.GroupedAals.SingleOrDefault(ga => ga.GroupId == allHazardId)?.Aal ?? 0));
				totalRow.Add(new AggregateAalDatum
				{
					Aal = colTotAal,
					GroupId = allHazardId,
					GroupName = allHazardId.ToString()
				});
			}
			ret.Add(new AggregateAalResult
			{
				GroupedAals = totalRow,
				RegionId = "Total",
				RegionName = "Total",
				SubTotalAal = ret.Sum(a => a.SubTotalAal)
			});

			return ret;
		}

		/// <summary>
		/// Column list for a breakdown grid: Region (id -999999), then Name (-999998) only for
		/// catchment, ICA zone and Cresta, then group columns in the order first met, then Total
		/// (-1). The last result is skipped as the Total row. An empty input gives Take(-1), which
		/// yields nothing.
		/// </summary>
		public static List<IdColumn> AssembleHeaderCols(IEnumerable<AggregateAalResult> aggregateAalResults, EnumResolution resolution)
		{
			var columns = new List<IdColumn>
							  {
								  new IdColumn
									  {
										  Name = "Region",
										  Id = -999999
									  }
							  };
			if(resolution == EnumResolution.Catchment || resolution == EnumResolution.IcaZone || resolution == EnumResolution.Cresta)
				columns.Add(new IdColumn
				{
					Name = "Name",
					Id = -999998
				});
			foreach (var resultSet in aggregateAalResults.Take(aggregateAalResults.Count() - 1))
			{
				// Ids are collected again for each region, so a group shared by several regions is
				// added only once.
				var currentColIds = columns.Select(i => i.Id).ToList();
				var missingCols = resultSet.GroupedAals.Where(d => !currentColIds.Contains(d.GroupId));
				columns.AddRange(missingCols.Select(missingCol =>
				new IdColumn
				{
					Id = missingCol.GroupId,
					Name = missingCol.GroupName
				}));
			}
			columns.Add(new IdColumn
			{
				Name = "Total",
				Id = -1
			});
			return columns;
		}

		/// <summary>
		/// Ranks one sample's converted event losses separately by gross and by groundup and keeps
		/// only ranks listed in the ARI filter table for numYears. Each rank row then holds the
		/// gross at that gross rank and the groundup at that groundup rank, so rank 10's two values
		/// may come from different events.
		/// </summary>
		private void RankAndFilterLosses(DataTable reportDataTable, string eventLossTableName, int numYears, int resultId, int sample_id = 1)
		{
			var sql = "with t as (" +
					@"
					select row_number() over (order by gross desc) gr_rank, row_number() over (order by groundup desc) gu_rank, event_id, groundup, gross
						from
						( SELECT event_id
								,groundup * rate groundup
								,gross * rate gross
						FROM " + eventLossTableName + @" l
						join result_rates c on l.currency = c.currency WHERE c.result_id = " + resultId + " AND sample_id = " + sample_id +
						@") g )
					select rank, ari, aep, sum(groundup) groundup, sum(gross) gross from (
						select gr_rank rank, ari, aep, 0 groundup, gross from t join " + Creator.GetAriFilterTableName(numYears) +
						@" a on t.gr_rank = a.rank
						union
						select gu_rank rank, ari, aep, groundup, 0 gross from t join " + Creator.GetAriFilterTableName(numYears) +
						@" a on t.gu_rank = a.rank
					) h group by rank, ari, aep order by rank";
			FillDataTable(sql, reportDataTable, DelayedViewTimeOut);
		}

		/// <summary>
		/// Applies the same ranking within each positive sample, then reports per rank the mean,
		/// standard deviation, minimum and maximum gross across samples. STDEV is NULL when only
		/// one sample has that rank.
		/// </summary>
		private void RankAndFilterLossesARISummary(DataTable reportDataTable, string eventLossTableName, int numYears, int resultId)
		{
			var sql = "with t as (" +
					@"
					select row_number() over (partition by sample_id order by gross desc) gr_rank, row_number() over (partition by sample_id order by groundup desc) gu_rank, event_id, groundup, gross, sample_id
						from
						( SELECT event_id
								,groundup * rate groundup
								,gross * rate gross
                                ,sample_id
						FROM " + eventLossTableName + @" l
						join result_rates c on l.currency = c.currency WHERE c.result_id = " + resultId + @" AND sample_id > 0 ) g )
                , u as (
					select rank, ari, aep, sum(groundup) groundup, sum(gross) gross, sample_id from (
						select gr_rank rank, ari, aep, 0 groundup, gross, sample_id from t join " + Creator.GetAriFilterTableName(numYears) +
						@" a on t.gr_rank = a.rank
						union
						select gu_rank rank, ari, aep, groundup, 0 gross, sample_id from t join " + Creator.GetAriFilterTableName(numYears) +
						@" a on t.gu_rank = a.rank
					) h group by rank, ari, aep, sample_id) select rank, ari, aep, avg(gross) gross, stdev(gross) gross_stdev, min(gross) gross_min, max(gross) gross_max from u group by rank, ari, aep order by rank ";
			FillDataTable(sql, reportDataTable, DelayedViewTimeOut);
		}

		/// <summary>
		/// Sample 1 exceedance points for one result, shaped as graph data.
		/// </summary>
		public IEnumerable<PerilGraphDatum> GetPerilGraphData(string lossTableName, int numYears, int resultId)
		{
			var reportDataTable = new DataTable();
			RankAndFilterLosses(reportDataTable, lossTableName, numYears, resultId);
			return reportDataTable.Rows.Cast<DataRow>().Select(d => new PerilGraphDatum
			{
				Rank = Convert.ToInt32(d["rank"]),
				Ep = Convert.ToDecimal(d["aep"]),
				Ari = Convert.ToDecimal(d["ari"]),
				Gross = Convert.ToDecimal(d["gross"]),
				Groundup = Convert.ToDecimal(d["groundup"])
			}).ToList();
		}

		/// <summary>
		/// Builds AEP and OEP exceedance series from sample 1 annual losses; multi-peril results
		/// first get the annual cache and are tagged Aggregate. Without nodes the keys are 'oep'
		/// and 'aep'. With nodes, series are per aggregate id, keyed '&lt;id&gt;_aep' and
		/// '&lt;id&gt;_oep' and typed StructureAggregate. A structure result needs nodes, since
		/// AnnualWithSql reads them.
		/// </summary>
		public IEnumerable<EpGraphSeries> GetAnnualisedGraphData(string eventLossTableName, int numYears, int id, EnumPeril resultType, List<string> nodes = null)
		{
			var type = EnumResultType.Result;
			if (resultType == EnumPeril.MultiPeril)
			{ 
				CreateAnnualAggregateCache(eventLossTableName, id);
				type = EnumResultType.Aggregate;
			}
			var reportDataTable = new DataTable();
			var sql =
				"with " + AnnualWithSql(eventLossTableName, "aep", id, resultType, nodes) + ", " +
				AnnualWithSql(eventLossTableName, "oep", id, resultType, nodes) +
				"select * from ( " + AnnualSelectSql(numYears, "aep", resultType == EnumPeril.Structure) +
				" union " + AnnualSelectSql(numYears, "oep", resultType == EnumPeril.Structure) + ") t where sample_id = 1 order by series, rank" + (resultType == EnumPeril.Structure ? ", agg_id" : "");

			FillDataTable(sql, reportDataTable, DelayedViewTimeOut);

			if (nodes == null)
			{
				return GetPerilGraphDataList(new List<string> { "oep", "aep" }, reportDataTable, "series", id, type: type);
			}

			type = EnumResultType.StructureAggregate;
			var breakdownIdList = nodes.Select(n => n + "_aep").ToList();
			breakdownIdList.AddRange(nodes.Select(n => n + "_oep"));
			return GetPerilGraphDataList(breakdownIdList, reportDataTable, "series", id, type: type);
		}

		/// <summary>
		/// Builds &lt;table&gt;_aagc with one row per year and sample. Event losses are converted
		/// with the pack's rates; per hazard and country the year's sum gives AEP and its maximum
		/// gives OEP; across hazards AEP values add and OEP takes the largest. Peril A events 5 and
		/// 3 plus peril B event 4 in one year give AEP 12 and OEP 5.
		/// </summary>
		internal void CreateAnnualAggregateCache(string eventLossTableName, int id)
		{
			var aggTableName = eventLossTableName + AnnAggCacheSuffix;
			if (DbConn.TableExists(aggTableName))
				return;
			var str = "select year_num, sum(groundup_aep) groundup_aep, sum(gross_aep) gross_aep," +
					@" max(groundup_oep) groundup_oep, max(gross_oep) gross_oep, sample_id into [dbo]." + aggTableName +
					@"  from(select year_num, hazard_id, country_code, sum([groundup]  ) groundup_aep
                                , sum([gross]) gross_aep, max([groundup]  ) groundup_oep, max([gross]) gross_oep, sample_id
                                from(select event_id, year_num, hazard_id, UPPER(country_code) country_code, sum([groundup] * rate) groundup, sum([gross] * rate ) gross, sample_id from " + eventLossTableName +
					@" ll " +
					@" join result_pack_rates c on ll.currency = c.currency where c.result_pack_id = " + id +
					@" group by event_id, year_num, hazard_id, UPPER(country_code), sample_id ) l " +
					@" group by year_num, hazard_id, country_code, sample_id ) y group by year_num, sample_id";

			using (var cmd = DbConn.GetCommand(str))
			{
				cmd.CommandTimeout = LongNonQueryTimeout;
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// One ranked exceedance table per sample, from 1 up to the summary table's sample count.
		/// That count is 1 if reading it fails.
		/// </summary>
		public List<DataTable> GetResultSamplesData(Result res, int numYears)
		{
			var ret = new List<DataTable>();
			var numSampleInLossTable = GetNumSampleInLossTable(TableNameConversions.LossToSummaryTableName(res.LossTableName, EnumResolution.All));
			for (var s = 1; s <= numSampleInLossTable; s++)
			{
				var reportDataTable = new DataTable();
				RankAndFilterLosses(reportDataTable, TableNameConversions.LossToSummaryTableName(res.LossTableName, EnumResolution.All), numYears, res.Id, s);
				ret.Add(reportDataTable);
			}
			return ret;
		}

		/// <summary>
		/// Cross-sample statistics per rank, read from the result's whole-portfolio summary table.
		/// </summary>
		public DataTable GetResultSamplesSummary(Result res, int numYears)
		{
			var reportDataTable = new DataTable();
			RankAndFilterLossesARISummary(reportDataTable, TableNameConversions.LossToSummaryTableName(res.LossTableName, EnumResolution.All), numYears, res.Id);
			return reportDataTable;
		}

		public void InvalidateAnnualAggregateCache(string eventLossTableName)
		{
			var str = DbConn.DropTableSql(eventLossTableName + AnnAggCacheSuffix);
			using (var cmd = DbConn.GetCommand(str))
			{
				cmd.CommandTimeout = LongNonQueryTimeout;
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Joins the ranked CTE named after the series to the ARI filter table on gross rank and on
		/// groundup rank separately, then sums so each kept rank holds both; aep is 1/ari.
		/// Structure series also carry agg_id and put it in front of the series label, for example
		/// 'A1_aep'.
		/// </summary>
		private static string AnnualSelectSql(int numYears, string series, bool isStructure)
		{
			return @" select rank, " + (isStructure ? @"CONVERT(varchar(50), agg_id) + '_' + " : "") + "'" + series + "' series, ari, 1.0/ari aep, sum(groundup) groundup, sum(gross) gross" + (isStructure ? @", agg_id" : "") + @", sample_id from (
			select gr_rank rank, ari, 0 groundup, gross" + (isStructure ? @", agg_id" : "") + ", sample_id from " + series + " join " + Creator.GetAriFilterTableName(numYears)
				   + @" a on " + series + @".gr_rank = a.rank
			union
			select gu_rank rank, ari, groundup, 0 gross" + (isStructure ? @", agg_id" : "") + ", sample_id from " + series + " join " + Creator.GetAriFilterTableName(numYears)
				   + @" a on " + series + @".gu_rank = a.rank
			) h group by rank, ari, sample_id " + (isStructure ? @", agg_id" : "");
		}

		/// <summary>
		/// Defines the CTE for one series: annual loss is the sum of a year's event losses for AEP
		/// or their maximum for OEP, ranked by gross and by groundup within each sample (and agg_id
		/// for structures). Single results convert with result_rates, structure losses are used as
		/// stored and filtered to nodes, and multi-peril reads the annual cache columns.
		/// </summary>
		private static string AnnualWithSql(string eventLossTableName, string series, int id, EnumPeril resultType, List<string> nodes)
		{
			var isStructure = false;
			var isAggregate = false;
			var func = "sum";
			if (series == "oep")
				func = "max";

			string countTable = "result_rates", countField = "result_id";
			if (resultType == EnumPeril.MultiPeril)
			{
				countTable = "result_pack_rates";
				countField = "result_pack_id";
				isAggregate = true;
			}
			if (resultType == EnumPeril.Structure)
			{
				countTable = "structure_rates";
				countField = "structure_id";
				isStructure = true;
			}

			var sql = series + @" as (
				select row_number() over ( partition by sample_id ";
			if(isStructure)
				sql += @", agg_id ";

			sql += @" order by gross desc) gr_rank, row_number() over ( partition by sample_id";
			if (isStructure)
				sql += @", agg_id ";
			sql += @" order by groundup desc) gu_rank, groundup, gross" + (isStructure ? @", agg_id" : "") + @", sample_id
					from ( ";
			if (!isAggregate)
			{
				sql += @" SELECT year_num" + (isStructure ? @", agg_id" : "")
				+ @"
						  ," + func + @"(groundup " + (isStructure ? "" : " * rate ")
				+ @") groundup
						  ," + func + @"(gross " + (isStructure ? "" : " * rate ")
				+ @") gross
                          , sample_id 
					  FROM "
						  ;
				sql += eventLossTableName + " l ";
				if (!isStructure)
				{
					sql += " join " + countTable + " c on l.currency = c.currency where c."
						   + countField + " = " + id;
				}
				
				if (isStructure)
					sql += " where agg_id in ('" + string.Join("','", nodes.Select(n => SqlText(n))) + @"') ";

				sql += @" group by year_num, sample_id" + (isStructure ? @", agg_id" : "");
			}
			else
			{
				sql += @"SELECT year_num, sample_id, groundup_" + series + @" groundup,gross_" + series + @" gross FROM " +
					   eventLossTableName + AnnAggCacheSuffix;
			}
			sql += @" ) g )";
			return sql;
		}

		/// <summary>
		/// Reads stored ranks for the chosen aggregate ids in sample 1, joined to the ARI filter
		/// table. A missing groundup becomes -1, and one series is returned for each id that has
		/// rows.
		/// </summary>
		public IEnumerable<EpGraphSeries> GetStructureGraphData(string eventLossTableName, IList<string> breakdownIdList, int numYears, int saId)
		{
			var reportDataTable = new DataTable();
			var aepSql = @"SELECT a.rank rank, agg_id, hazard_id, event_id, gross gross, COALESCE(groundup, -1) groundup
						  ,b.ari,b.aep,b.annual_rank
					  FROM " + eventLossTableName
					  + @" a JOIN int_ari_filter_" + numYears + @" b ON a.rank = b.rank WHERE sample_id = 1 AND agg_id in ('" + string.Join("','", breakdownIdList.Select(i => SqlText(i))) + @"') " 
					  + @" ORDER BY agg_id, a.rank";
			FillDataTable(aepSql, reportDataTable, DelayedViewTimeOut);
			return GetPerilGraphDataList(breakdownIdList, reportDataTable, "agg_id", saId);
		}

		/// <summary>
		/// Returns up to MaxUnMatchedRecords location ids found in any result table but not in the
		/// structure, using a left join and IS NULL. The UNION of result tables removes repeats.
		/// TOP without ORDER BY leaves the choice of ids to the server.
		/// </summary>
		public IEnumerable<string> GetUnmatchedExposureLocIds(IEnumerable<string> resultTableNames, string structureTableName)
		{
			var sql = @"select distinct top " + MaxUnMatchedRecords + @" g.loc_id from (";
			sql += string.Join(" UNION ", resultTableNames.Select(rn => @"select loc_id from " + rn + " where loc_id is not null"));
			sql += ") g left join ";
			sql += structureTableName + " h on h.loc_id = g.loc_id where h.loc_id is null";
			
			var com = DbConn.GetCommand(sql);
			com.CommandTimeout = DelayedViewTimeOut;
			var ret = new List<string>();
			using (var reader = com.ExecuteReader())
			{
				while (reader.Read())
				{
					ret.Add(Convert.ToString(reader["loc_id"]));
				}
			}
			return ret;
		}

		/// <summary>
		/// Uncapped count of the same set.
		/// </summary>
		public int GetNumUnmatchedExposureLocIds(IEnumerable<string> resultTableNames, string structureTableName)
		{
			var sql = @"select count(distinct g.loc_id) from (";
			sql += string.Join(" UNION ", resultTableNames.Select(rn => @"select loc_id from " + rn + " where loc_id is not null"));
			sql += ") g left join ";
			sql += structureTableName + " h on h.loc_id = g.loc_id where h.loc_id is null";

			object result;
			using (var command = DbConn.GetCommand(sql))
			{
				command.CommandTimeout = DelayedViewTimeOut;
				result = command.ExecuteScalar();
			}

			if (result == null)
				return 0;
			return Convert.ToInt32(result);
		}

		/// <summary>
		/// Reverse direction: structure location ids with no row in any result table, found through
		/// a right join.
		/// </summary>
		public IEnumerable<string> GetUnmatchedStructureLocIds(IEnumerable<string> resultTableNames, string structureTableName)
		{
			var sql = @"select distinct top " + MaxUnMatchedRecords + @" h.loc_id from (";
			sql += string.Join(" UNION ", resultTableNames.Select(rn => @"select loc_id from " + rn + " where loc_id is not null"));
			sql += ") g right join ";
			sql += structureTableName + " h on h.loc_id = g.loc_id where g.loc_id is null and h.loc_id is not null";

			var com = DbConn.GetCommand(sql);
			com.CommandTimeout = DelayedViewTimeOut;
			var ret = new List<string>();
			using (var reader = com.ExecuteReader())
			{
				while (reader.Read())
				{
					ret.Add(Convert.ToString(reader["loc_id"]));
				}
			}
			return ret;
		}

		/// <summary>
		/// Uncapped count of that set.
		/// </summary>
		public int GetNumUnmatchedStructureLocIds(IEnumerable<string> resultTableNames, string structureTableName)
		{
			var sql = @"select count(distinct h.loc_id) from (";
			sql += string.Join(" UNION ", resultTableNames.Select(rn => @"select loc_id from " + rn + " where loc_id is not null"));
			sql += ") g right join ";
			sql += structureTableName + " h on h.loc_id = g.loc_id where g.loc_id is null and h.loc_id is not null";

			object result;
			using (var command = DbConn.GetCommand(sql))
			{
				command.CommandTimeout = DelayedViewTimeOut;
				result = command.ExecuteScalar();
			}

			if (result == null)
				return 0;
			return Convert.ToInt32(result);
		}

		/// <summary>
		/// Reads the breakdown graph cache for sample 1 and returns one series per group. By peril,
		/// keys are model names from hazard id and country, and rows are matched by recomputing the
		/// name. By portfolio, keys are the group ids as text, so the overall rows with id -2 form
		/// a '-2' series.
		/// </summary>
		public IEnumerable<EpGraphSeries> GetAggregatePerilGraphData(int resultPackId, string eventLossTableName, int numYears
			, EnumResultPackBreakdown breakdown)
		{
			var reportDataTable = new DataTable();
			FillAggregateReportDataTablePerilIdsOnly(reportDataTable, resultPackId, eventLossTableName, numYears, breakdown);
			return GetPerilGraphDataList(
					breakdown == EnumResultPackBreakdown.ByPeril ? 
						reportDataTable.Rows.Cast<DataRow>().Select(d => ModelName(Convert.ToInt32(d["breakdown_group_id"]), Convert.ToString(d["country_code"]))).Distinct().ToList()
						: reportDataTable.Rows.Cast<DataRow>().Select(d => Convert.ToInt32(d["breakdown_group_id"]).ToString()).Distinct().ToList(), 
					reportDataTable, "breakdown_group_id", resultPackId, breakdown == EnumResultPackBreakdown.ByPeril);
		}

		private static string ModelName(int hazardId, string countryCode)
		{
			return PerilHelper.GetPerilModelName((EnumPeril)hazardId, countryCode);
		}

		/// <summary>
		/// Combines country and hazard into one group key: country offset times 100 plus hazard id,
		/// so nz (1) with hazard 3 gives 103. Any country other than au, nz or jp throws. Keys stay
		/// distinct while hazard ids stay below 100.
		/// </summary>
		private static int ModelId(int hazardId, string countryCode)
		{
			int countryOffset;
			switch (countryCode)
			{
				case "au":
					countryOffset = 0;
					break;
				case "nz":
					countryOffset = 1;
					break;
				case "jp":
					countryOffset = 2;
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
			return countryOffset * 100 + hazardId;
		}

		/// <summary>
		/// Takes the keys in order and selects the rows whose breakdown column text, or recomputed
		/// model name, equals each key. Keys with no rows are dropped and the rest become series.
		/// Series is a deferred query over the DataTable rows, so rows are converted to
		/// PerilGraphDatum each time it is enumerated.
		/// </summary>
		private static IEnumerable<EpGraphSeries> GetPerilGraphDataList(IEnumerable<string> breakdownIdList
			, DataTable graphDt, string breakdownColumnName, int id, bool isModelNames = false, EnumResultType type = EnumResultType.Result)
		{
			return breakdownIdList.Select(breakDownIdInst => new
			{
				breakDownIdInst, dataForPeril = graphDt.Rows.Cast<DataRow>().Where(d => (!isModelNames ? Convert.ToString(d[breakdownColumnName]) : ModelName(Convert.ToInt32(d["breakdown_group_id"]), Convert.ToString(d["country_code"]))) == breakDownIdInst)
			}).Select(a => new
			{
				a, numDataPoints = a.dataForPeril.Count()
			}).Where(a => a.numDataPoints > 0).Select(a => new EpGraphSeries
			{
				Key = a.a.breakDownIdInst,
				ResultId = id,
				Type = type,
				Series = a.a.dataForPeril.Select(d => new PerilGraphDatum
				{
					Rank = Convert.ToInt32(d["rank"]),
					Ep = Convert.ToDecimal(d["aep"]),
					Ari = Convert.ToDecimal(d["ari"]),
					Gross = Convert.ToDecimal(d["gross"]),
					Groundup = Convert.ToDecimal(d["groundup"])
				})
			}).ToList();
		}

		/// <summary>
		/// Builds &lt;table&gt;_angraphc. Converted losses are summed per event and group (hazard
		/// and country, or portfolio), ranked by gross per sample and group, and kept when the rank
		/// is in the ARI filter table. A second part ranks combined losses per hazard event under
		/// group id -2. The name has no breakdown, so whichever breakdown builds it is read until
		/// it is dropped.
		/// </summary>
		internal void CreateAnnualAggregateGraphCache(string eventLossTableName, int resultPackId, int numYears, EnumResultPackBreakdown breakdown)
		{
			var aggTableName = eventLossTableName + GraphAggCacheSuffix;
			if (DbConn.TableExists(aggTableName))
				return;
			string breakdownField;
			switch (breakdown)
			{
				case EnumResultPackBreakdown.ByPeril:
					breakdownField = "hazard_id";
					break;
				case EnumResultPackBreakdown.ByPortfolio:
					breakdownField = "portfolio_id";
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(breakdown));
			}
			// The .0 makes SQL divide in decimals. With 10,000 years, rank 100 gives ari 100 and
			// aep 0.01, where integer division would give 0 for aep.
			var strYears = numYears + ".0";
			var str = " select " + strYears + @"/breakdown_rank as ari, breakdown_rank/" + strYears + @" as aep, " + breakdownField + @" as breakdown_group_id,
						gross, groundup, 
						CONVERT(int, breakdown_rank) as rank, sample_id ";
			str += breakdown == EnumResultPackBreakdown.ByPeril ? ", country_code " : ", '--' country_code ";
			str += " into [dbo]." + aggTableName + " from (select ROW_NUMBER() over (partition by sample_id, " + breakdownField;
			if (breakdown == EnumResultPackBreakdown.ByPeril)
			{
				str += ", country_code ";
			}
			str += " order by gross desc) as breakdown_rank, gross, groundup, " + breakdownField;

			if (breakdown == EnumResultPackBreakdown.ByPeril)
				str += ", country_code ";
			str += ", sample_id from (" +
					"SELECT Sum(gross * rate) gross, Sum(groundup * rate) groundup, " +
					breakdownField;
			if (breakdown == EnumResultPackBreakdown.ByPeril)
				str += ", country_code ";

			str += ", sample_id" +
			  @"
					FROM " + eventLossTableName + CurrencyRateSql(resultPackId, true, DbConn.DbConnection.Database) +
					  " group by " + breakdownField;
			if (breakdown == EnumResultPackBreakdown.ByPeril)
				str += ", country_code ";
			str += @", event_id, sample_id) x ) pr join " + Creator.GetAriFilterTableName(numYears) +
				   @" b on pr.breakdown_rank = b.rank
						union
						select " + strYears + @"/ag.agg_rank as ari, ag.agg_rank/" + strYears + @" as aep, " + -2 +
				   @" as breakdown_group_id, gross, groundup, agg_rank as rank, sample_id ";
			str += ", '--' country_code ";
			str += @"from (
						select ROW_NUMBER() over (partition by sample_id order by gross desc) as agg_rank, gross, groundup, sample_id
						from(
						SELECT Sum(gross * rate) gross, Sum(groundup * rate) groundup, sample_id
						FROM " + eventLossTableName +
				   CurrencyRateSql(resultPackId, true, DbConn.DbConnection.Database) +
				   "group by hazard_id, event_id, sample_id) x ) ag join " +
				   Creator.GetAriFilterTableName(numYears) + @" b on ag.agg_rank = b.rank ";

			using (var cmd = DbConn.GetCommand(str))
			{
				cmd.CommandTimeout = LongNonQueryTimeout;
				cmd.ExecuteNonQuery();
			}
		}

		public void InvalidateAnnualAggregateGraphCache(string eventLossTableName)
		{
			var str = DbConn.DropTableSql(eventLossTableName + GraphAggCacheSuffix);
			using (var cmd = DbConn.GetCommand(str))
			{
				cmd.CommandTimeout = LongNonQueryTimeout;
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Ensures the graph cache exists, then loads one sample ordered by group and descending
		/// ari.
		/// </summary>
		private void FillAggregateReportDataTablePerilIdsOnly(DataTable reportDataTable, int resultPackId,
															  string eventLossTableName, int numYears
			, EnumResultPackBreakdown breakdown, int sample_id = 1)
		{
			CreateAnnualAggregateGraphCache(eventLossTableName, resultPackId, numYears, breakdown);
			var str = " select * from " + eventLossTableName + GraphAggCacheSuffix + " where sample_id = " + sample_id +
					  " order by breakdown_group_id, ari desc;";

			FillDataTable(str, reportDataTable, DelayedViewTimeOut);
		}

		public void VerifyAriFilterTables(int numYears)
		{
			_creator.VerifyAriFilterTables(numYears);
		}

		/// <summary>
		/// Per best resolution, the number of distinct exposure lines and the total cover value
		/// times its currency rate, not divided by a base rate. The GROUP BY yields each best_res
		/// once, so Add cannot clash.
		/// </summary>
		public Dictionary<EnumResolution, CountAndTsi> UniPortfolioBestResSummary(string exposureTableName)
		{
			var sql = "SELECT best_res, count(distinct e.origin_file_line) num_locs, sum(value * rate) tsi FROM " + exposureTableName + " e join " + TableNameConversions.ExposureToCoverTableName(exposureTableName) + " c on e.origin_file_line = c.origin_file_line join base_currency b on c.currency = b.currency group by best_res";
			var ret = new Dictionary<EnumResolution, CountAndTsi>();
			using (var command = DbConn.GetCommand(sql))
			{
				command.CommandTimeout = DelayedViewTimeOut;
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						ret.Add((EnumResolution)(byte)Convert.ToInt32(reader["best_res"]), new CountAndTsi {Num = Convert.ToInt32(reader["num_locs"]), Tsi = Convert.ToDouble(reader["tsi"])});
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Builds per-line-of-business statistics in three unioned parts: '-' rows over all
		/// exposures, then 'Modelled' and 'Not Modelled' rows for each installed country and peril,
		/// split on that peril's modelled bit. Each part totals insured value per location in
		/// baseCurrency, then aggregates across locations. UNION drops exactly repeated rows.
		/// </summary>
		public List<PortfolioSummary> GetUniPortfolioSummary(string exposureTableName, string baseCurrency)
		{
			var sqlModelledLoBGroupAdb = @"select '-' model_name, lob_id, count(loc_id) num_locations, sum(num_exposures) num_exposures, '-' usage_info, sum(tsi) tsi, avg(tsi) avg_tsi, max(tsi) max_tsi, stdev(tsi) sd from (
									  SELECT e.[loc_id], lob_id, count(distinct e.origin_file_line) num_exposures, sum(value * rate)/(select rate from base_currency where currency = '" + SqlText(baseCurrency) + @"')  tsi
									  FROM " + exposureTableName + " e" + @"
									  join " + TableNameConversions.ExposureToCoverTableName(exposureTableName) + @" c on e.origin_file_line = c.origin_file_line
									  join base_currency b on c.currency = b.currency
									  group by e.loc_id, lob_id) g
									  group by lob_id";

			// The modelled test uses the same power-of-two bit mask as UniExposureFilters.
			var sqlModelledLoBGroup = string.Join(" UNION ", Countries.InstalledDb.Select(cc =>
			string.Join(" UNION ", PerilHelper.GetPerilsForCountry(cc).Select(e => @" SELECT '" + PerilHelper.GetPerilModelName(e, cc) + @"' model_name, lob_id, count(loc_id) num_locations, sum(num_exposures) num_exposures, 'Modelled' usage_info, sum(tsi) tsi, avg(tsi) avg_tsi, max(tsi) max_tsi, stdev(tsi) sd from (
						SELECT e.[loc_id], lob_id, count(distinct e.origin_file_line) num_exposures, sum(value * rate)/(select rate from base_currency where currency = '" + SqlText(baseCurrency) + @"') tsi
							FROM " + exposureTableName + @" e
							join " + TableNameConversions.ExposureToCoverTableName(exposureTableName) + @" c on e.origin_file_line = c.origin_file_line
							join base_currency b on c.currency = b.currency
							where country_code = '" + cc + @"' and  (modelled & " + Math.Pow(2, PerilHelper.GetPerilAccountedIndex(e, cc)) + @") > 0
							group by e.loc_id, lob_id) g
							group by lob_id"))));
			var sqlNotModelledLoBGroup = string.Join(" UNION ", Countries.InstalledDb.Select(cc =>
			string.Join(" UNION ", PerilHelper.GetPerilsForCountry(cc).Select(e => @" SELECT '" + PerilHelper.GetPerilModelName(e, cc) + @"' model_name, lob_id, count(loc_id) num_locations, sum(num_exposures) num_exposures, 'Not Modelled' usage_info, sum(tsi) tsi, avg(tsi) avg_tsi, max(tsi) max_tsi, stdev(tsi) sd from (
						SELECT e.[loc_id], lob_id, count(distinct e.origin_file_line) num_exposures, sum(value * rate)/(select rate from base_currency where currency = '" + SqlText(baseCurrency) + @"') tsi
							FROM " + exposureTableName + @" e
							join " + TableNameConversions.ExposureToCoverTableName(exposureTableName) + @" c on e.origin_file_line = c.origin_file_line
							join base_currency b on c.currency = b.currency 
							where country_code = '" + cc + @"' and NOT (modelled & " + Math.Pow(2, PerilHelper.GetPerilAccountedIndex(e, cc)) + @") > 0
							group by e.loc_id, lob_id) g
							group by lob_id"))));

			var masterSql = sqlModelledLoBGroupAdb + " UNION " + sqlModelledLoBGroup + " UNION " + sqlNotModelledLoBGroup;
			
			var com = DbConn.GetCommand(masterSql);
			com.CommandTimeout = DelayedViewTimeOut;
			var retInfo = new List<PortfolioSummary>();
			using (var reader = com.ExecuteReader())
			{
				while (reader.Read())
				{
					// STDEV over a single location is NULL and is reported as 0. '-' rows count as
					// in scope because only 'Not Modelled' is excluded.
					var summary = new PortfolioSummary
									  {
										  ModelName = Convert.ToString(reader["model_name"]),
										  LineOfBusiness = LineOfBusinessLookup.ToDisplayString((EnumLineOfBusiness)(byte)Convert.ToInt32(reader["lob_id"])),
										  NumExposures = Convert.ToInt32(reader["num_exposures"]),
										  NumLocations = Convert.ToInt32(reader["num_locations"]),
										  InScope = Convert.ToString(reader["usage_info"]) != "Not Modelled",
										  TotalSumInsured = Convert.ToDecimal(reader["tsi"]),
										  AverageSumInsured = Convert.ToDecimal(reader["avg_tsi"]),
										  MaxSumInsured = Convert.ToDecimal(reader["max_tsi"]),
										  StandardDeviation = reader["sd"] != DBNull.Value ? Convert.ToDecimal(reader["sd"]) : 0
									  };
					retInfo.Add(summary);
				}
			}
			// The fractions need the '-' totals, so they are set after all rows are read.
			CalculateFractionalSumInsureds(retInfo);
			return retInfo;
		}

		/// <summary>
		/// Per-region AAL of a structure aggregate with one column per top-level output aggregate.
		/// Gross summed per country, region and agg id is divided by years times samples, then
		/// PIVOT turns agg ids into bracketed columns. Ids not in the initial list are left out,
		/// and the region column is named after the resolution enum.
		/// </summary>
		public DataTable StructureAalBreakdownDataTable(StructureAggregate structureAggregate, EnumResolution targetResolution, int resultId, int simulationYears)
		{
			var lossTableName = TableNameConversions.StructureLossToSummaryTableName(TableNameConversions.ReinsuranceEventToStructureTableName(structureAggregate.TableName), targetResolution);
			var numSamples = GetNumSampleInLossTable(lossTableName);
			var str = "SELECT UPPER(country_code) country_code, reg_id AS " + targetResolution + @", agg_id, "
					  + @" SUM(gross)/" + simulationYears * numSamples + @" aal_gross ";
			str += " FROM " + lossTableName + " l ";
			str += " GROUP BY country_code, reg_id, agg_id ";
			var idList = GetInitialAggregateIdList(structureAggregate.Structure.LayerTable);
			var sql = "WITH t AS (" + str + ") ";
			sql += @"SELECT * FROM t PIVOT (SUM(aal_gross) FOR agg_id IN (" +
					string.Join(",", idList.Select(SqlBracketName)) + @") ) b ORDER BY " + targetResolution;
			return GetFilledDataTable(sql,
				targetResolution == EnumResolution.LocId ? 3000 : DelayedViewTimeOut);
		}

		/// <summary>
		/// The same pivot limited to a band of events. Losses are averaged over samples per event,
		/// events are ranked by total gross across regions, and only ranks minRank to maxRank
		/// inclusive contribute, divided by simulationYears. With 1 and 10 the grid shows the top
		/// ten events' part of AAL.
		/// </summary>
		public DataTable PartialStructureAalBreakdownDataTable(StructureAggregate structureAggregate, EnumResolution targetResolution, int resultId, int simulationYears, int minRank, int maxRank)
		{
			var lossTableName = TableNameConversions.StructureLossToSummaryTableName(TableNameConversions.ReinsuranceEventToStructureTableName(structureAggregate.TableName), targetResolution);
			var numSamples = GetNumSampleInLossTable(lossTableName);
			var str = @" WITH t AS (" +
					@"SELECT country_code, event_id, SUM(gross)/" + numSamples + " gross, " +
					@"SUM(groundup)/" + numSamples + " groundup, reg_id, agg_id " +
					" FROM " + lossTableName + @" l " +
					@" GROUP BY event_id, reg_id, agg_id, country_code), ";
			str += @" u1 AS (SELECT row_number() OVER (ORDER BY t_event_gross DESC) t_gross_rank, event_id FROM
(SELECT SUM(gross) t_event_gross, event_id FROM t GROUP BY event_id) g1
), ";
			str += @" v1 AS (SELECT gross, country_code, reg_id, agg_id 
				FROM t JOIN u1 ON t.event_id = u1.event_id WHERE t_gross_rank BETWEEN " + minRank + " AND " + maxRank + "), ";
			str += " w AS (SELECT UPPER(country_code) country_code, w1.reg_id AS " + targetResolution + @", aal_gross, agg_id 
				FROM 
				 (SELECT country_code, reg_id , SUM(gross)/" + simulationYears + @" aal_gross, agg_id
				 FROM v1 GROUP BY reg_id, agg_id, country_code) w1 
				) ";
			var idList = GetInitialAggregateIdList(structureAggregate.Structure.LayerTable);
			var sql = str + @" SELECT * FROM w PIVOT (SUM(aal_gross) FOR agg_id IN (" +
					string.Join(",", idList.Select(SqlBracketName)) + @") ) b ORDER BY " + targetResolution;
			return GetFilledDataTable(sql,
				targetResolution == EnumResolution.LocId ? 3000 : DelayedViewTimeOut);
		}

		/// <summary>
		/// Per-region AAL of one result in that result's rates, over positive samples, divided by
		/// years times samples. A table with no positive samples gives an empty DataTable with no
		/// columns.
		/// </summary>
		public DataTable AalBreakdownDataTable(string lossTableName, EnumResolution targetResolution, int resultId, int simulationYears)
		{
			var totalLossTableName = TableNameConversions.LossToSummaryTableName(lossTableName, targetResolution);
			var numSamples = GetNumSampleInLossTable(totalLossTableName);
			if (numSamples <= 0)
				return new DataTable();
			var str = "SELECT reg_id AS " + targetResolution +
					  @",  SUM(gross * rate)/" + simulationYears * numSamples +
					  @" aal_gross , " +
					  @" SUM(groundup * rate)/" + simulationYears * numSamples + @" aal_groundup " +
					  @" FROM " + totalLossTableName + @" l ";
			str += @" JOIN result_rates c ON l.currency = c.currency WHERE c.result_id = " + resultId + " AND sample_id > 0"+
				   @" GROUP BY reg_id ORDER BY reg_id";
			return GetFilledDataTable(str,
				targetResolution == EnumResolution.LocId ? 3000 : DelayedViewTimeOut);
		}

		/// <summary>
		/// Top-band AAL per region for one result. Per event and region, converted losses are
		/// divided by the highest sample id seen in that group. Events are ranked separately by
		/// total gross and by total groundup, each measure keeps ranks minRank..maxRank, and the
		/// inner join keeps only regions present in both bands.
		/// </summary>
		public DataTable PartialAalBreakdownDataTable(string lossTableName, EnumResolution targetResolution, int resultId, int simulationYears, int minRank, int maxRank)
		{
			var totalLossTableName = TableNameConversions.LossToSummaryTableName(lossTableName, targetResolution);
			var str = @" WITH t AS (" +
					  @"SELECT event_id, SUM(gross * rate)/MAX(sample_id) gross, SUM(groundup * rate)/MAX(sample_id) groundup, reg_id " +
					  @" FROM " + totalLossTableName + @" l ";
			str += @" JOIN result_rates c ON l.currency = c.currency WHERE c.result_id = " + resultId + " AND sample_id > 0" +
				   @" GROUP BY event_id, reg_id), ";
			str += @" u1 AS (SELECT row_number() OVER (ORDER BY t_event_gross DESC) t_gross_rank, event_id FROM
(SELECT SUM(gross) t_event_gross, event_id FROM t GROUP BY event_id) g1
), ";
			str += @" u2 AS (SELECT row_number() OVER (ORDER BY t_event_groundup DESC) t_groundup_rank, event_id FROM
(SELECT SUM(groundup) t_event_groundup, event_id FROM t GROUP BY event_id) g2
), ";
			str += @" v1 AS (SELECT gross, reg_id FROM t JOIN u1 ON t.event_id = u1.event_id WHERE t_gross_rank
				BETWEEN " + minRank + " AND " + maxRank + "), ";
			str += @" v2 AS (SELECT groundup, reg_id FROM t JOIN u2 ON t.event_id = u2.event_id WHERE t_groundup_rank
				BETWEEN " + minRank + " AND " + maxRank + ") ";
			str += @" SELECT w1.reg_id AS " + targetResolution + @", aal_gross, aal_groundup FROM ";
			str += @" (SELECT reg_id , SUM(gross)/" + simulationYears + @" aal_gross FROM v1 GROUP BY reg_id) w1 ";
			str += @" JOIN (SELECT reg_id , SUM(groundup)/" + simulationYears + @" aal_groundup FROM v2 GROUP BY reg_id) w2 ON w1.reg_id = w2.reg_id";
			str += @" ORDER BY w1.reg_id";
			return GetFilledDataTable(str,
				targetResolution == EnumResolution.LocId ? 3000 : DelayedViewTimeOut);
		}

		/// <summary>
		/// Reads one page of layer rows through DbConn's paged statement. NULL numeric terms keep
		/// the LayerInfo defaults, while NULL text fields become empty strings through
		/// Convert.ToString.
		/// </summary>
		public IEnumerable<LayerInfo> GetLayerInfo(string layerTable, int startRow, int maxRows)
		{
			var str = DbConn.GetPagedSqlStatment(new List<string>() { "*" }, layerTable, string.Empty, startRow, maxRows);
			var com = DbConn.GetCommand(str);
			com.CommandTimeout = DelayedViewTimeOut;
			var retNodes = new List<LayerInfo>();
			using (var reader = com.ExecuteReader())
			{
				while (reader.Read())
				{
					var layerInfo = new LayerInfo
										{
											LocId = Convert.ToString(reader["loc_id"]),
											AggInId = Convert.ToString(reader["agg_in_id"]),
											AggOutId = Convert.ToString(reader["agg_out_id"]),
											Method = Convert.ToString(reader["method"]),
											Filter = Convert.ToString(reader["filter"]),
											FilterType = Convert.ToString(reader["filter_type"]),
											Currency = Convert.ToString(reader["currency"]),
										};
					if (!reader["share"].Equals(DBNull.Value))
					{
						layerInfo.Share = Convert.ToDecimal(reader["share"]);
					}
					if (!reader["deductible"].Equals(DBNull.Value))
					{
						layerInfo.Deductible = Convert.ToDecimal(reader["deductible"]);
					}
					if (!reader["percent_deductible"].Equals(DBNull.Value))
					{
						layerInfo.PercentDeductible = Convert.ToDecimal(reader["percent_deductible"]);
					}
					if (!reader["excess"].Equals(DBNull.Value))
					{
						layerInfo.Excess = Convert.ToDecimal(reader["excess"]);
					}
					if (!reader["limit"].Equals(DBNull.Value))
					{
						layerInfo.Limit = Convert.ToDecimal(reader["limit"]);
					}
					if (!reader["min_deductible"].Equals(DBNull.Value))
					{
						layerInfo.MinimumDeductible = Convert.ToDecimal(reader["min_deductible"]);
					}
					if (!reader["max_deductible"].Equals(DBNull.Value))
					{
						layerInfo.MaximumDeductible = Convert.ToDecimal(reader["max_deductible"]);
					}
					if (!reader["franchise"].Equals(DBNull.Value))
					{
						layerInfo.Franchise = Convert.ToDecimal(reader["franchise"]);
					}
					retNodes.Add(layerInfo);
				}
			}
			return retNodes;
		}

		/// <summary>
		/// Sets each row's FracSumInsured to its TSI over the '-' total for the same line of
		/// business, or to 0 when that total is 0. For example, 250,000 modelled against a
		/// 1,000,000 residential total gives 0.25. Rows are matched by display string, and rows of
		/// other lines keep their value.
		/// </summary>
		public static void CalculateFractionalSumInsureds(IList<PortfolioSummary> retInfo)
		{
			var resTsi = GetFullSumInsured(retInfo, EnumLineOfBusiness.Residential);
			var comTsi = GetFullSumInsured(retInfo, EnumLineOfBusiness.Commercial);
			var indTsi = GetFullSumInsured(retInfo, EnumLineOfBusiness.Industrial);
			foreach (var pinfo in retInfo)
			{
				if (pinfo.LineOfBusiness == LineOfBusinessLookup.ToDisplayString(EnumLineOfBusiness.Residential))
				{
					pinfo.FracSumInsured = resTsi != 0 ? pinfo.TotalSumInsured / resTsi : 0;
				}
				if (pinfo.LineOfBusiness == LineOfBusinessLookup.ToDisplayString(EnumLineOfBusiness.Commercial))
				{
					pinfo.FracSumInsured = comTsi != 0 ? pinfo.TotalSumInsured / comTsi : 0;
				}
				if (pinfo.LineOfBusiness == LineOfBusinessLookup.ToDisplayString(EnumLineOfBusiness.Industrial))
				{
					pinfo.FracSumInsured = indTsi != 0 ? pinfo.TotalSumInsured / indTsi : 0;
				}
			}
		}

		/// <summary>
		/// Sums the TotalSumInsured of the '-' rows for one line of business.
		/// </summary>
		private static decimal GetFullSumInsured(IEnumerable<PortfolioSummary> retInfo, EnumLineOfBusiness lineOfBusiness)
		{
			return retInfo.Where(ps => ps.ModelName == "-" && ps.LineOfBusiness == LineOfBusinessLookup.ToDisplayString(lineOfBusiness)).Sum(ps => ps.TotalSumInsured);
		}

		public static string GetInScopeSql(EnumPeril perilType, EnumResolution resolution, string countryCode)
		{
			return "not used";
		}

		/// <summary>
		/// Shared fill path. A positive timeOut overrides the command default, and existing rows
		/// are cleared so a reused table holds only the new rows. A database error is logged and
		/// rethrown with its stack intact.
		/// </summary>
		private void FillDataTable(string sql, DataTable dataTable, int timeOut = -1)
		{
			using (var command = DbConn.GetCommand(sql))
			{
				using (var adapter = DbConn.GetSelectAdapter(command))
				{
					try
					{
						if (timeOut > 0) command.CommandTimeout = timeOut;
						dataTable.Clear();
						adapter.Fill(dataTable);
					}
					catch (DbException e)
					{
						Logger.Error(e, "Problem generating a Database view");
						throw;
					}
				}
			}
		}

		public void DeleteAvailableResultTable(string tableName)
		{
			_creator.DeleteAvailableResultTable(tableName);
		}

		/// <summary>
		/// The name 'na' is skipped, so no tables are deleted for it.
		/// </summary>
		public void DeleteUniPortfolioTables(string exposureTableName)
		{
			if (exposureTableName != "na")
			{
				_creator.DeleteUniPortfolioTables(exposureTableName);
			}
		}

		/// <summary>
		/// Drops every requested summary table of a loss table in one transaction that is committed
		/// after the loop.
		/// </summary>
		public void DeleteUniDerivedResultTables(string lossTableName, List<EnumResolution> summariesToDelete)
		{
			var transaction = DbConn.GetTransaction();
			foreach (var summaryRes in summariesToDelete)
			{
				_creator.DeleteUniLossTable(transaction, TableNameConversions.LossToSummaryTableName(lossTableName, summaryRes));
			}
			transaction.Commit();
		}

		/// <summary>
		/// Same for structure losses, whose summary names come from the reinsurance-to-structure
		/// name conversion.
		/// </summary>
		public void DeleteStructureDerivedResultTables(string lossTableName, List<EnumResolution> summariesToDelete)
		{
			var transaction = DbConn.GetTransaction();
			foreach (var summaryRes in summariesToDelete)
			{
				_creator.DeleteUniLossTable(
					transaction, TableNameConversions.StructureLossToSummaryTableName(TableNameConversions.ReinsuranceEventToStructureTableName(lossTableName), summaryRes));
			}
			transaction.Commit();
		}

		public void CleanupAnyPartialTables(string lossTableName)
		{
			_creator.PurgeIncompletePartialResults(lossTableName);
		}

		public void DeleteUnknownTable(string unknownTableName)
		{
			_creator.DeleteUnknownTable(unknownTableName);
		}

		/// <summary>
		/// A null name means nothing to delete. After Creator removes the pack's tables, drop
		/// statements for the AAL breakdown caches are concatenated into one batch and run as a
		/// single command. These cover LocId and every resolution in
		/// CalculatorsAccessor.SummariesToDo, for both breakdowns.
		/// </summary>
		public void DeleteAggregateResults(string aggregateEventTableName)
		{
			if (aggregateEventTableName == null)
				return;
			_creator.DeleteAggregateResultTables(aggregateEventTableName);

			var sqlArray = DbConn.DropTableSql(AalBreakdownCacheTableName(aggregateEventTableName, EnumResolution.LocId, EnumResultPackBreakdown.ByPeril));
			sqlArray += DbConn.DropTableSql(AalBreakdownCacheTableName(aggregateEventTableName, EnumResolution.LocId, EnumResultPackBreakdown.ByPortfolio));
			
			foreach (var summaryType in CalculatorsAccessor.SummariesToDo)
			{
				foreach (var resolution in summaryType.Value)
				{
					sqlArray += DbConn.DropTableSql(AalBreakdownCacheTableName(aggregateEventTableName, resolution, EnumResultPackBreakdown.ByPeril));
					sqlArray += DbConn.DropTableSql(AalBreakdownCacheTableName(aggregateEventTableName, resolution, EnumResultPackBreakdown.ByPortfolio));
				}
			}
			using (var command = DbConn.GetCommand(sqlArray))
			{
				command.ExecuteNonQuery();
			}
		}

		public void DeleteStructureTables(string layerTableName)
		{
			if (layerTableName != null)
				_creator.DeleteStructureTables(layerTableName);
		}

		internal void DeleteStructureAggregateTables(string tableName)
		{
			if (tableName != null)
				_creator.DeleteStructureAggregateTables(tableName);
		}

		/// <summary>
		/// Unions every part's loss rows, limited to the smallest sample count among parts so each
		/// part contributes the same samples; parts with 5 and 3 samples use samples 1-3. The floor
		/// of 1 covers counts that read 0, and an empty pack makes Min throw. Cover columns are set
		/// for the pack before the parts are written.
		/// </summary>
		public string GetAggregateResultsUnionStatement(ResultPack resultPack)
		{
			var numSamples = resultPack.ResultParts.Select(rp => GetNumSampleInLossTable(TableNameConversions.LossToSummaryTableName(rp.Result.LossTableName, EnumResolution.All)));
			var minMaxSamples = Math.Max(1, numSamples.Min());
			SetupCoverGrossColumns(resultPack);
			return string.Join(" UNION ALL ",
					   resultPack.ResultParts.Select(rp => GetAggregateResultsStatement(rp, minMaxSamples)));
		}

		/// <summary>
		/// One part's rows, tagged with its result, country, hazard and portfolio ids, which later
		/// grouping by hazard or portfolio reads. Gross, groundup and cover columns are scaled by
		/// the part's weight. NULLIF(ISNULL(x,0)*w,0) makes both a missing cover value and a
		/// weighted zero come out as NULL.
		/// </summary>
		private	string GetAggregateResultsStatement(ResultPart rp, int maxSampleId)
		{
			var str = " SELECT "
						  + rp.ResultId + @" as res_inx ,'" 
						  + rp.Result.CountryCode + @"' as country_code ," 
						  + rp.Result.HazardId + @" as hazard_id, "
					  + rp.Result.Portfolio.Id + @" as portfolio_id, "
					  + @" event_id,"
					  + @" year_num, "
					  + @" currency, "
						  + @" sample_id, "
						  + rp.Weight
						  + @" * gross as gross, "
							 + rp.Weight + @" * groundup as groundup ";
			foreach (var coverGrossColumn in _coverGrossColumns)
			{
				str += @", NULLIF(ISNULL(" + coverGrossColumn + ", 0) * " + rp.Weight + @",0) as " + coverGrossColumn + @" ";
			}
			str +=	@" FROM " + TableNameConversions.LossToSummaryTableName(rp.Result.LossTableName, EnumResolution.All);
			str += @" WHERE sample_id BETWEEN 1 AND " + maxSampleId;
			return str;
		}

		/// <summary>
		/// Creates rf_aggregate_event_loss_al&lt;pack id&gt; from the supplied union inside one
		/// transaction. The cover column list is set from the same pack, so the table gets the
		/// columns GetAggregateResultsUnionStatement emits for that pack.
		/// </summary>
		public string GenerateAggregateResults(ResultPack resultPack, int noYears, string eventSelectUnion)
		{
			SetupCoverGrossColumns(resultPack);
			var transaction = DbConn.GetTransaction();
			var aggregateEventLossName = "rf_aggregate_event_loss_al" + resultPack.Id;
			_creator.CreateAggregateEventLossTable(transaction, eventSelectUnion, aggregateEventLossName, noYears, _coverGrossColumns);
			transaction.Commit();
			return aggregateEventLossName;
		}

		/// <summary>
		/// Names the structure event table after the aggregate id and has Creator make it in its
		/// own transaction.
		/// </summary>
		public string CreateStructureEventTable(int structAggId)
		{
			var transaction = DbConn.GetTransaction();
			var structureEventName = "rf_structure_event_loss_s" + structAggId;
			_creator.CreateStructureEventLossTable(transaction, structureEventName);
			transaction.Commit();
			return structureEventName;
		}

		/// <summary>
		/// Order matters: the ranked reinsurance table is built from the structure losses first,
		/// and the annual table is then built from that ranked table, both in one transaction.
		/// </summary>
		public void FinaliseReinsuranceEventLossTables(string stuctureLossName)
		{
			var transaction = DbConn.GetTransaction();
			var reEvtLossTableName = TableNameConversions.StructureToReinsuranceTableName(stuctureLossName);
			_creator.CreateRankedStructureTable(transaction, stuctureLossName, reEvtLossTableName);
			var aggregateAnnualTableName = TableNameConversions.StructureEventToAnnualTableName(reEvtLossTableName);
			_creator.CreateAggregateStructureAnnualLossTable(transaction, reEvtLossTableName, aggregateAnnualTableName);
			transaction.Commit();
		}

		/// <summary>
		/// Names the exposure table u_exposure_p&lt;id&gt;, with an unknown_ prefix on request, so
		/// 42 gives unknown_u_exposure_p42. It creates that table and its cover table together in
		/// one transaction.
		/// </summary>
		public string CreateUniExposureTables(long pfId, bool isUnknown = false)
		{
			var exposureTableName = "u_exposure_p" + pfId;
			if (isUnknown)
				exposureTableName = "unknown_" + exposureTableName;
			var transaction = DbConn.GetTransaction();
			_creator.CreateUniExposureTable(transaction, exposureTableName);
			_creator.CreateUniCoverageTable(transaction, TableNameConversions.ExposureToCoverTableName(exposureTableName));
			transaction.Commit();
			return exposureTableName;
		}

		/// <summary>
		/// Fills each resolution listed for the country in turn. Rows that already hold a value for
		/// a resolution are left alone.
		/// </summary>
		public void FillResolutionFromAddressId(string tableName, string countryCode)
		{
			foreach (var res in _addressIdTableNames[countryCode].Keys)
			{
				FillResolutionFromAddressId(tableName, countryCode, res);
			}
		}

		/// <summary>
		/// Copies one resolution's id from the country's rf_address table onto rows still missing
		/// it, and sets the matching type column when the resolution has one. New Zealand address
		/// ids are compared as text, and Australian matches use the database default collation.
		/// </summary>
		private void FillResolutionFromAddressId(string tableName, string countryCode, EnumResolution res)
		{
			var str =
				"update x set x." + ResolutionLookup.ToUniScaleId(res) + " = cd." + ResolutionLookup.ToDbColumnName(res);
			if (!string.IsNullOrEmpty(ResolutionLookup.ToUniScaleType(res)))
				str += ", x." + ResolutionLookup.ToUniScaleType(res) + " = " + (int) res;
			str +=
				" from (SELECT origin_file_line, address_id FROM " + tableName + " where " + ResolutionLookup.ToUniScaleId(res)
				+ " is null and country_code = '" + countryCode + @"') e
						join " + DbConn.MakeMultipartIdentifier(Countries.ModelDb[countryCode], "rf_address") + @" cd 
						on " + (countryCode == "nz" ? "convert(varchar(50), cd.address_id)" : "cd.address_id")
						+ " = e.address_id " + (countryCode == "au" ? " collate database_default " : string.Empty) + " join " + tableName + " x on e.origin_file_line = x.origin_file_line";
			var com = DbConn.GetCommand(str);
			com.CommandTimeout = LongNonQueryTimeout;
			com.ExecuteNonQuery();
		}

		/// <summary>
		/// Fills every boundary resolution of the country and logs how many milliseconds each
		/// spatial update took.
		/// </summary>
		public void FillResolutionFromLatLong(string tableName, string countryCode)
		{
			foreach (var res in _geoTableNames[countryCode].Tables.Keys)
			{
				var sw = Stopwatch.StartNew();
				FillResolutionFromLatLong(tableName, countryCode, res);
				Logger.Info(" SQL spatial for " + res + " : " + sw.ElapsedMilliseconds + " ms ");
			}
		}

		/// <summary>
		/// Builds a geography point for each row that has both coordinates and no value yet for
		/// this resolution, then copies the id of the boundary that contains it. WKT lists
		/// longitude before latitude, and the SRID must match the boundary data. State sets no type
		/// column, and rows inside no boundary stay NULL.
		/// </summary>
		private void FillResolutionFromLatLong(string tableName, string countryCode, EnumResolution res)
		{
			var str = "update x set x." + ResolutionLookup.ToUniScaleId(res) + " = cd." + ResolutionLookup.ToDbColumnName(res);
			if (res != EnumResolution.State)
				str += ", x." + ResolutionLookup.ToUniScaleType(res) + " = " + (int) res;
			str +=
			@" from
				(SELECT origin_file_line,
					GEOGRAPHY::STPointFromText('POINT (' + CONVERT(Varchar(30), longitude,2) + ' ' + CONVERT(Varchar(30), latitude,2) + ')'," + _geoTableNames[countryCode].Srid + ") geopt FROM " + tableName + " where "
						+ "latitude is not null and longitude is not null and " + ResolutionLookup.ToUniScaleId(res) + " is null and country_code = '" + countryCode + @"') e
				join " + DbConn.MakeMultipartIdentifier(Countries.ModelDb[countryCode], _geoTableNames[countryCode].Tables[res]) + @" cd 
					on cd.bdry.STIntersects(e.geopt) = 1
				join " + tableName + " x on e.origin_file_line = x.origin_file_line";
			var com = DbConn.GetCommand(str);
			com.CommandTimeout = 1000000;
			com.ExecuteNonQuery();
		}

		/// <summary>
		/// Creator returns the table name it actually created, and that name is what is returned.
		/// </summary>
		public string CreateStructureTable(long id)
		{
			var structureTableName = "rf_structure_str" + id;
			var transaction = DbConn.GetTransaction();
			var outTableName = _creator.CreateStructureTable(transaction, structureTableName);
			transaction.Commit();
			return outTableName;
		}

		/// <summary>
		/// Reads all rates fresh on each call, ordered by currency code, unlike the cached
		/// CurrenciesList.
		/// </summary>
		public List<CurrencyRate> GetBaseCurrencyRates()
		{
			var currRates = new List<CurrencyRate>();
			using (var command = DbConn.GetCommand("select * from base_currency order by currency"))
			{
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						currRates.Add(new CurrencyRate { Currency = Convert.ToString(reader["currency"]), Rate = Convert.ToDouble(reader["rate"]) });
					}
				}
			}
			return currRates;
		}

		/// <summary>
		/// Sets one currency's stored rate. Queries that join base_currency pick it up on their
		/// next run.
		/// </summary>
		public void UpdateBaseRate(string currency, double newRate)
		{
			var str = "update dbo.base_currency set rate = " + newRate + " where currency = '" + SqlText(currency) + "'";
			using (var command = DbConn.GetCommand(str))
			{
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Maps volcano ids to names from the Japanese model database; a repeated id makes Add
		/// throw.
		/// </summary>
		public Dictionary<string, string> GetVolcanoList()
		{
			var str = "select * from " + DbConn.MakeMultipartIdentifier(Countries.ModelDb["jp"], "volcano");

			var command = DbConn.GetCommand(str);
			var volcanoDictionary = new Dictionary<string, string>();

			using (var reader = command.ExecuteReader())
			{
				while (reader.Read())
				{
					volcanoDictionary.Add(reader["volcano_id"].ToString(), reader["name"].ToString());
				}
			}
			return volcanoDictionary;
		}

		/// <summary>
		/// Fixed resolution choices LocId, Postcode and Cresta, each with its display name.
		/// </summary>
		public static IEnumerable<ResolutionDescriptor> GetLocIdPostcodeCrestaResolutions()
		{
			return new List<ResolutionDescriptor>
					   {
						   new ResolutionDescriptor
							   {
								   Resolution = EnumResolution.LocId,
								   DisplayResolution = ResolutionLookup.ToDisplayString(EnumResolution.LocId)
							   },
						   new ResolutionDescriptor
							   {
								   Resolution = EnumResolution.Postcode,
								   DisplayResolution = ResolutionLookup.ToDisplayString(EnumResolution.Postcode)
							   },
						   new ResolutionDescriptor
							   {
								   Resolution = EnumResolution.Cresta,
								   DisplayResolution = ResolutionLookup.ToDisplayString(EnumResolution.Cresta)
							   }
					   };
		}
	}
}
