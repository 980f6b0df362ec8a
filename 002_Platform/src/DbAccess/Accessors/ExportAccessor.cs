/*
 * Builds paged, flat export rows from an exposure table joined to its cover table. The constructor
 * first probes the data: it counts which location, resolution and props fields are filled, and
 * reads the distinct covers and perils. From these it builds a select list, a join clause and a
 * DataTable schema that stay fixed for the instance. GetExposureDataTable reuses those pieces for
 * each page of origin_file_line values, copying reader columns by name and unpacking the JSON
 * props into extra columns. The other public methods return a row count, the lowest line number
 * and a summary page.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Newtonsoft.Json;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.DbAccess.Import;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Accessors
{
	internal class ExportAccessor : AccessorBase
	{
		/// <summary>
		/// Command timeout in seconds, applied to the probing and export queries.
		/// FindMinimumOriginFileLine and GetExposureDataTableNumRows leave the provider default.
		/// </summary>
		private const int ExportTableTimeOut = 300;

		/// <summary>
		/// Only these resolutions get an export column in AddGeneralResolutionTypes; other values
		/// found in the *_type columns are skipped.
		/// </summary>
		private static readonly List<EnumResolution> ExportableResolutions =
			new List<EnumResolution>
			{ EnumResolution.Zone, EnumResolution.Lrg, EnumResolution.Med, EnumResolution.Address };

		/// <summary>
		/// Starts with " and " because GetExposureDataTable appends it after its own
		/// origin_file_line range clause.
		/// </summary>
		private readonly string _exposureFilter;
		private readonly string _coverFilter;
		/// <summary>
		/// Shared by every GetExposureDataTable call and cleared at the start of each one, so a
		/// returned table is overwritten by the next page.
		/// </summary>
		private readonly DataTable _exportTable;
		private readonly string _exportSelect;
		private readonly string _exportSql;
		/// <summary>
		/// Columns filled from the JSON props field rather than read directly. The list is empty
		/// when no row has props other than '{}'.
		/// </summary>
		private readonly List<string> _propsColumns;
		/// <summary>
		/// Names that GetExposureDataTable reads from the reader, so each must match an alias or
		/// column in the select list.
		/// </summary>
		private readonly List<string> _outputColumns;

		public ExportAccessor(ConduitService conduitService, string exposureTableName, ExposureFilterParams filter)
			: base(conduitService)
		{
            // The out lists are created here, so this call must come before the cover columns are
            // appended to _outputColumns below.
            List<string> expColumns = FindExposureExportColList(exposureTableName, out _propsColumns, out _outputColumns)
				.ToList();
			string coverTableName = TableNameConversions.ExposureToCoverTableName(exposureTableName);
			List<EnumCover> covers = RetrieveCovers(coverTableName);
			List<EnumPeril> perils = RetrievePerils(coverTableName);
			// Cover columns go into both lists; in the select they name aliases produced by the c
			// subquery.
			List<string> coverCols = CoverExportColList(covers, perils).ToList();
			expColumns.AddRange(coverCols);
			_outputColumns.AddRange(coverCols);
			_exposureFilter = Accessor.UniExposureFilters(filter, " and ", true);
			// Assigned before CoverJoinPhrase runs, because that method splices _coverFilter into
			// the subquery.
			_coverFilter = Accessor.UniCoverFilters(filter);
			_exportSelect = " select " + String.Join(",", expColumns);
			// The subquery yields one row per origin_file_line, so the inner join gives one export
			// row per exposure line that has at least one cover row passing the cover filter.
			_exportSql = " from " + exposureTableName + " e join ("
						+ CoverJoinPhrase(covers, perils, coverTableName)
						+ ") c on e.origin_file_line = c.origin_file_line";
			_exportTable = new DataTable();
			// Output columns are added before props columns, matching the order in which rows are
			// filled.
			foreach (string col in _outputColumns)
			{
				_exportTable.Columns.Add(col, ColumnStore.ColumnType(col));
			}

			foreach (string col in _propsColumns)
			{
				_exportTable.Columns.Add(col, ColumnStore.ColumnType(col));
			}
		}

		/// <summary>
		/// Pivots cover rows into one row per origin_file_line. For each cover, the rows with a
		/// null peril_id are summed into &lt;cover&gt;_sum_insured, _deductible and _limit. For a
		/// cover with byte 1, the first expression is sum(case when peril_id is null and cover_id =
		/// 1 then [value] else 0 end). Sum insured uses else 0, so a line with no rows for that
		/// cover gets 0. Deductible and limit use else null, so they stay null.
		/// </summary>
		private string CoverJoinPhrase(IEnumerable<EnumCover> covers, IReadOnlyCollection<EnumPeril> perils, string coverTable)
		{
			string ret = covers.Aggregate(
				" select origin_file_line, max(currency) currency ",
				(current, cover) => current + ",sum(case when peril_id is null and cover_id = " + (byte)cover
						+ " then [value] else 0 end) " + CoverLookup.ToDbString(cover) + "_sum_insured" + ",sum(case when peril_id is null and cover_id = " + (byte)cover
						+ " then [deductible] else null end) " + CoverLookup.ToDbString(cover) + "_deductible" + ",sum(case when peril_id is null and cover_id = " + (byte)cover
						+ " then [limit] else null end) " + CoverLookup.ToDbString(cover) + "_limit");
			ret += ",sum(value) sun_insured ";
			// Cover ids 254 and 255 carry the overall deductible and limit. The type is 'site'
			// when the 254 sum is zero or more. Otherwise it is 'cover', including when no 254 row
			// exists, because the sum is then null and the comparison is not true.
			ret += ",sum(case when peril_id is null and cover_id in (254, 255) then [deductible] else null end) deductible"
					+ ", case when sum(case when peril_id is null and cover_id = 254 then [deductible] else null end) >= 0"
					+ " then 'site' else 'cover' end deductible_type";
			ret += ",sum(case when peril_id is null and cover_id in (254, 255) then [limit] else null end) limit"
					+ ", case when sum(case when peril_id is null and cover_id = 254 then [limit] else null end) >= 0"
					+ " then 'site' else 'cover' end limit_type";
			// Per-peril columns ignore cover_id. Undefined is filtered out because RetrievePerils
			// always seeds it.
			ret = perils.Where(p => p != EnumPeril.Undefined)
				.Aggregate(ret, (current, peril) => current + ",sum(case when peril_id = " + (int)peril + " then [deductible] else null end) " + PerilHelper.GetPerilName(peril)
													+ "_deductible");
			ret = perils.Where(p => p != EnumPeril.Undefined)
				.Aggregate(ret, (current, peril) => current + ",sum(case when peril_id = " + (int)peril + " then [limit] else null end) " + PerilHelper.GetPerilName(peril)
													+ "_limit");
			ret += " from " + coverTable + " " + _coverFilter + " group by origin_file_line ";
			return ret;
		}

		private static string LineOfBusinessColumn()
		{
			// Maps each lob_id byte to its database string and aliases the result
			// line_of_business. Default has no branch, so it and any unknown id yield null.
			return Enum.GetValues(typeof(EnumLineOfBusiness)).Cast<EnumLineOfBusiness>().Where(l => l != EnumLineOfBusiness.Default)
				.Aggregate("case",
					(current, lob) => current + " when lob_id = " + (byte)lob
									  + " then '" + LineOfBusinessLookup.ToDbString(lob) + "'") + " end line_of_business";
		}

		private static string ResolutionColumn(EnumResolution res)
		{
			// Address returns its id column unchanged. Other resolutions show their id only on
			// rows whose scale type equals that resolution's byte, and null elsewhere, under the
			// resolution's database column name.
			if (res == EnumResolution.Address)
			{
				return ResolutionLookup.ToUniScaleId(res);
			}

			return "case when " + ResolutionLookup.ToUniScaleType(res) + " = " + (byte)res + " then "
					+ ResolutionLookup.ToUniScaleId(res) + " else null end " + ResolutionLookup.ToDbColumnName(res);
		}

		/// <summary>
		///     This method determines which columns should be selected for the export table based on the types that are present in
		///     the exposure table,
		///     as well as derived columns selected from the various exposure type tables.  This is necessary because otherwise the
		///     export is completely
		///     pointless, as there is a bunch of extra stuff that should not be exported.
		/// </summary>
		/// <param name="exposureTable">The name of the exposure table</param>
		/// <param name="propsColumns">A reference to a collection of columns that are properties based</param>
		/// <param name="outputColumns">An output parameter, indicating the non-property columns that should be selected</param>
		/// <returns></returns>
		private IEnumerable<string> FindExposureExportColList(string exposureTable, out List<string> propsColumns,
			out List<string> outputColumns)
		{
			// ret holds select expressions, while outputColumns holds the names later read back
			// from the reader. Here the lob case expression is read back as line_of_business.
			var ret = new List<string> { "loc_id", LineOfBusinessColumn(), "country_code" };
			outputColumns = new List<string> { "loc_id", "line_of_business", "country_code" };
			// Returns one aggregate row. count() ignores nulls, so each use_ value is the number
			// of rows where that field is set; use_props counts rows whose props differ from '{}'.
			string sql = "select count(latitude) use_latitude\r\n                        "
						 + ",count(longitude) use_longitude \r\n                        "
						 + ",count(address_id) use_address_id \r\n                        "
						 + ",count(state) use_state \r\n                        " + ",count(zone_id) use_zone \r\n                        "
						 + ",count(lrg_id) use_lrg \r\n                        " + ",count(med_id) use_med \r\n                        "
						 + ",sum(case when props <> '{}' then 1 else 0 end) use_props\r\n                        "
						 + "from " + exposureTable;
			var generalResolutionTypes = new List<string>();
			bool usePropertyProps;
			using (DbCommand useResolvedColumnsCommand = DbConn.GetCommand(sql))
			{
				useResolvedColumnsCommand.CommandTimeout = ExportTableTimeOut;
				using (DbDataReader reader = useResolvedColumnsCommand.ExecuteReader())
				{
					reader.Read();
					bool latAvailable = Convert.ToInt32(reader["use_latitude"]) > 0;
					bool longAvailable = Convert.ToInt32(reader["use_Longitude"]) > 0;
					// Latitude and longitude are exported as a pair when either one has any value.
					if (latAvailable || longAvailable)
					{
						ret.Add("latitude");
						ret.Add("longitude");
						outputColumns.Add("latitude");
						outputColumns.Add("longitude");
					}

					// Resolution fields add no column here. Their type column names are collected
					// so AddGeneralResolutionTypes can inspect the values actually present.
					if (Convert.ToInt32(reader["use_address_id"]) > 0)
					{
						generalResolutionTypes.Add("address_type");
					}

					if (Convert.ToInt32(reader["use_state"]) > 0)
					{
						ret.Add("state");
						outputColumns.Add("state");
					}

					if (Convert.ToInt32(reader["use_zone"]) > 0)
					{
						generalResolutionTypes.Add("zone_type");
					}

					if (Convert.ToInt32(reader["use_lrg"]) > 0)
					{
						generalResolutionTypes.Add("lrg_type");
					}

					if (Convert.ToInt32(reader["use_med"]) > 0)
					{
						generalResolutionTypes.Add("med_type");
					}

					usePropertyProps = Convert.ToInt32(reader["use_props"]) > 0;
				}
			}

			if (generalResolutionTypes.Count > 0)
			{
				AddGeneralResolutionTypes(generalResolutionTypes, exposureTable, ret, outputColumns);
			}

			propsColumns = new List<string>();
			// The raw props text is selected so each row can be deserialized; which props columns
			// to fill comes from sampling.
			if (usePropertyProps)
			{
				propsColumns = FindPropsColumns(exposureTable);
				ret.Add("props");
			}

			return ret;
		}

		private List<string> FindPropsColumns(string exposureTable)
		{
			// Records each of the seven known properties that any scanned row sets, in order of
			// first appearance, with Contains preventing duplicates. The scan stops early only
			// once all seven are found; otherwise it reads every row with non-empty props.
			var ret = new List<string>();
			const int ColSearchSize = 7;
			string colSearchSampleSql = "select props from " + exposureTable + " where props <> '{}'";
			using (DbCommand colSearch = DbConn.GetCommand(colSearchSampleSql))
			{
				colSearch.CommandTimeout = ExportTableTimeOut;
				using (DbDataReader reader = colSearch.ExecuteReader())
				{
					while (reader.Read())
					{
						var props = JsonConvert.DeserializeObject<LocationProperties>(Convert.ToString(reader["props"]));
						if (props.BuildingTypeId.HasValue && !ret.Contains("building_type_id"))
						{
							ret.Add("building_type_id");
						}

						if (props.FloorHeight.HasValue && !ret.Contains("floor_height"))
						{
							ret.Add("floor_height");
						}

						if (props.Highrise.HasValue && !ret.Contains("high_rise"))
						{
							ret.Add("high_rise");
						}

						if (props.StructureType.HasValue && !ret.Contains("structure_type"))
						{
							ret.Add("structure_type");
						}

						if (props.PrePostRatio.HasValue && !ret.Contains("pre_post_ratio"))
						{
							ret.Add("pre_post_ratio");
						}

						if (props.YearBuilt.HasValue && !ret.Contains("year_built"))
						{
							ret.Add("year_built");
						}

						if (props.NumRisks.HasValue && !ret.Contains("no_risks"))
						{
							ret.Add("no_risks");
						}

						if (ret.Count >= ColSearchSize)
						{
							break;
						}
					}
				}
			}

			return ret;
		}

		private static object PropForColumn(LocationProperties props, string colName)
		{
			// Returns the value for a props column, or DBNull when the property is unset or the
			// name is unknown, so it can be stored directly in a DataRow.
			if (colName == "building_type_id" && props.BuildingTypeId.HasValue)
			{
				return props.BuildingTypeId;
			}

			if (colName == "floor_height" && props.FloorHeight.HasValue)
			{
				return props.FloorHeight;
			}

			if (colName == "high_rise" && props.Highrise.HasValue)
			{
				return props.Highrise;
			}

			if (colName == "structure_type" && props.StructureType.HasValue)
			{
				return props.StructureType;
			}

			if (colName == "pre_post_ratio" && props.PrePostRatio.HasValue)
			{
				return props.PrePostRatio;
			}

			if (colName == "year_built" && props.YearBuilt.HasValue)
			{
				return props.YearBuilt;
			}

			if (colName == "no_risks" && props.NumRisks.HasValue)
			{
				return props.NumRisks;
			}

			return DBNull.Value;
		}

		private static IEnumerable<string> CoverExportColList(IEnumerable<EnumCover> covers, List<EnumPeril> perils)
		{
			// The order is all sum-insured columns, then deductibles, limits, types, currency,
			// totals and per-peril columns. Every name matches an alias produced by
			// CoverJoinPhrase.
			var ret = covers.Select(cover => CoverLookup.ToDbString(cover) + "_sum_insured").ToList();
			ret.AddRange(covers.Select(cover => CoverLookup.ToDbString(cover) + "_deductible").ToList());
			ret.AddRange(covers.Select(cover => CoverLookup.ToDbString(cover) + "_limit").ToList());
			ret.Add("deductible_type");
			ret.Add("limit_type");
			ret.Add("currency");
			ret.Add("deductible");
			ret.Add("limit");
			ret.AddRange(perils.Where(peril => peril != EnumPeril.Undefined)
				.Select(peril => PerilHelper.GetPerilName(peril) + "_deductible"));
			ret.AddRange(perils.Where(peril => peril != EnumPeril.Undefined)
				.Select(peril => PerilHelper.GetPerilName(peril) + "_limit"));
			return ret;
		}

		private List<EnumCover> RetrieveCovers(string covTable)
		{
			var ret = new List<EnumCover>();
			// The upper bound is the largest defined EnumCover value, so rows with higher cover_id
			// values are not turned into cover columns.
			string findCoversSql = " select distinct cover_id from " + covTable
									+ " where cover_id <= " + Enum.GetValues(typeof(EnumCover)).Cast<byte>().Max();
			using (DbCommand command = DbConn.GetCommand(findCoversSql))
			{
				command.CommandTimeout = ExportTableTimeOut;
				using (DbDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						int coverVal = Convert.ToInt32(reader["cover_id"]);
						ret.Add((EnumCover)(byte)coverVal);
					}
				}
			}

			return ret;
		}

		private List<EnumPeril> RetrievePerils(string covTable)
		{
			// Undefined is seeded so the list is never empty; the column builders filter it out.
			// Rows with a null peril_id add nothing.
			var ret = new List<EnumPeril> { EnumPeril.Undefined };
			string findPerilsSql = " select distinct peril_id from " + covTable;
			using (DbCommand command = DbConn.GetCommand(findPerilsSql))
			{
				command.CommandTimeout = ExportTableTimeOut;
				using (DbDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						if (reader["peril_id"] != DBNull.Value)
						{
							int perilVal = Convert.ToInt32(reader["peril_id"]);
							ret.Add((EnumPeril)perilVal);
						}
					}
				}
			}

			return ret;
		}

		private void AddGeneralResolutionTypes(List<string> resTypes, string exposureTable, List<string> ret, List<string> outputCols)
		{
			// Reads each distinct combination of the type columns. Each non-null, exportable value
			// adds its resolution expression once. Any non-null address_type maps to Address
			// regardless of its value. For example, a zone_type equal to Zone's byte adds
			// ResolutionColumn(Zone) to ret and its column name to outputCols.
			string sql = "select " + String.Join(",", resTypes) + " from " + exposureTable
						 + " group by " + String.Join(",", resTypes);
			using (DbCommand command = DbConn.GetCommand(sql))
			{
				command.CommandTimeout = ExportTableTimeOut;
				using (DbDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						foreach (string type in resTypes)
						{
							if (reader[type] != DBNull.Value)
							{
								var val = type == "address_type" ? EnumResolution.Address : (EnumResolution)Convert.ToByte(reader[type]);
								if (ExportableResolutions.Contains(val))
								{
									string colName = ResolutionColumn(val);
									if (!ret.Contains(colName))
									{
										ret.Add(colName);
										outputCols.Add(ResolutionLookup.ToDbColumnName(val));
									}
								}
							}
						}
					}
				}
			}
		}

		public int FindMinimumOriginFileLine(string expTableName)
		{
			string findFirstLine = "select min(origin_file_line) from " + expTableName;

			object origFileLineResult;
			using (DbCommand cmd = DbConn.GetCommand(findFirstLine))
			{
				origFileLineResult = cmd.ExecuteScalar();
			}

			// min() over an empty table yields null, which is returned as 0.
			if (origFileLineResult == DBNull.Value)
			{
				return 0;
			}

			return Convert.ToInt32(origFileLineResult);
		}

		public DataTable GetExposureSummaryDataTable(string exposureSummaryTableName, ExposureFilterParams filterParams, int maxRecords = 100,
			int startRecord = 0)
		{
			var dataTable = new DataTable();
			var resTypeColumn = ResolutionLookup.ToDbColumnName(filterParams.Resolution);
			// The window covers line numbers, not row counts. startRecord 0 and maxRecords 100
			// select origin_file_line 1 to 100, then sort by value descending.
			string resolutionSummarySql = "SELECT " + resTypeColumn + ", currency, value, deductible, limit "
										  +
										  $"FROM {exposureSummaryTableName} e " +
										  $" WHERE origin_file_line > {startRecord} and origin_file_line <= {startRecord + maxRecords}";

			//Apply filters
			resolutionSummarySql += Accessor.UniExposureFilters(filterParams, " and ", true);

			resolutionSummarySql += " ORDER BY value DESC ";

			using (DbCommand command = DbConn.GetCommand(resolutionSummarySql))
			{
				command.CommandTimeout = ExportTableTimeOut;
				using (DbDataReader reader = command.ExecuteReader())
				{
					dataTable.Load(reader);
				}
			}

			return dataTable;
		}

		public DataTable GetExposureDataTable(string exposureTableName, ExposureFilterParams filterParams,
			int maxRecords = 100, int startRecord = 0)
		{
			_exportTable.Clear();
			string exportNearSql = _exportSelect + _exportSql
								   + " where e.origin_file_line > " + startRecord
								   + " and e.origin_file_line <= " + (startRecord + maxRecords);
			exportNearSql += _exposureFilter;
			exportNearSql += " order by e.origin_file_line";
			using (DbCommand command = DbConn.GetCommand(exportNearSql))
			{
				command.CommandTimeout = ExportTableTimeOut;
				using (DbDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						DataRow newRow = _exportTable.NewRow();
						foreach (var col in _outputColumns)
						{
							// Only address_id turns DBNull into an empty string; every other
							// column copies the reader value as is, DBNull included.
							if (col == "address_id")
							{
								newRow[col] = reader[col] == DBNull.Value ? String.Empty : Convert.ToString(reader[col]);
							}
							else
							{
								newRow[col] = reader[col];
							}
						}

						// A non-empty props list means props was added to the select list, so
						// reader["props"] exists.
						if (_propsColumns.Count > 0)
						{
							var props = JsonConvert.DeserializeObject<LocationProperties>(Convert.ToString(reader["props"]));
							foreach (string col in _propsColumns)
							{
								newRow[col] = PropForColumn(props, col);
							}
						}

						_exportTable.Rows.Add(newRow);
					}
				}
			}

			return _exportTable;
		}

		public int GetExposureDataTableNumRows(string exposureTableName, ExposureFilterParams filterParams)
		{
			// Counts rows of the same join without paging. The filter is built with " where "
			// because no clause precedes it here.
			string sql = "SELECT count(*) " + _exportSql + Accessor.UniExposureFilters(filterParams, " where ", true);
			object numLocs;
			using (DbCommand cmd = DbConn.GetCommand(sql))
			{
				numLocs = cmd.ExecuteScalar();
			}

			// ExecuteScalar returns null when the query yields no row at all.
			if (numLocs == null)
			{
				return 0;
			}

			return Convert.ToInt32(numLocs);
		}
	}
}
