/*
 * Holds the static column catalogue for portfolio and structure data. Each ColumnItem ties an
 * identifier to input rules (target type, defaults, valid values, bounds, setters), a database
 * descriptor (column name, select and aggregate select fragments, SQL type) and a grid display
 * format. Resolution columns are keyed by EnumResolution, portfolio attribute columns sit in
 * OtherColumns and structure columns in StructureColumns. The helper methods at the end only read
 * these three collections and return name lists, input formats or a column's CLR type. The
 * collections are built by static field initialisers that run in textual order, so any field they
 * read, such as MaxLimit or DefaultLocId, must be declared above them.
 */
using Risk.Platform.DbAccess.Import;
using Risk.Platform.Logic;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Risk.Platform.Logic
{
	/// <summary>
	/// Every member is static, so all callers share one dictionary and two lists. The fields are
	/// readonly references only, and the Dictionary and List objects behind them can still be
	/// changed, which would affect every later lookup in the process.
	/// </summary>
	public class ColumnStore
	{
		public static readonly Dictionary<EnumResolution, ColumnItem> ResolutionColumns = new Dictionary<EnumResolution, ColumnItem>
		{
			[EnumResolution.Address] = new ColumnItem
			{
				ColumnId = "Address",
				UsedInCountries = new List<string> { "au", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(string),
					IsRequired = false,
					DefaultString = "unknown"
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "address_id",
					DbColumnSelect = "address_id",
					DbAggregateSelectA = "address_id",
					DbAggregateSelectB = string.Empty,
					HeaderName = "Address Code",
					Aggregatable = false,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = "",
					TextAlignment = "Y"
				}
			},

			[EnumResolution.Postcode] = new ColumnItem
			{
				ColumnId = "Postcode",
				UsedInCountries = new List<string> { "au", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(int),
					IsRequired = false,
					DefaultInt = 0
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "postcode",
					DbColumnSelect = "postcode",
					DbAggregateSelectA = "postcode",
					DbAggregateSelectB = string.Empty,
					HeaderName = "Postcode",
					Aggregatable = false,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = "",
					TextAlignment = "Right"
				}
			},

			[EnumResolution.Catchment] = new ColumnItem
			{
				ColumnId = "Catchment",
				UsedInCountries = new List<string> { "au" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(int),
					IsRequired = false,
					DefaultInt = 0
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "catchment_id",
					DbColumnSelect = "catchment_id",
					DbAggregateSelectA = "catchment_id",
					DbAggregateSelectB = string.Empty,

					HeaderName = "Catchment Id",
					Aggregatable = false,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = "",
					TextAlignment = "Right"
				}
			},

			[EnumResolution.State] = new ColumnItem
			{
				ColumnId = "State",
				UsedInCountries = new List<string> { "au" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(string),
					IsRequired = false,
					DefaultString = "unknown"
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "state",
					DbColumnSelect = "state",
					DbAggregateSelectA = "state",
					DbAggregateSelectB = string.Empty,

					HeaderName = "State",
					Aggregatable = false,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = "",
					TextAlignment = "Y"
				}
			},

			[EnumResolution.Country] = new ColumnItem
			{
				ColumnId = "Country",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(string),
					IsRequired = false,
					DefaultString = "au",
					ValidStrings = new[] { "au", "jp", "nz" }
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "country_code",
					DbColumnSelect = "country_code",
					DbAggregateSelectA = "country_code",
					DbAggregateSelectB = string.Empty,

					HeaderName = "Country",
					Aggregatable = false,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = "",
					TextAlignment = "Y"
				}
			},

			[EnumResolution.Cresta] = new ColumnItem
			{
				ColumnId = "Cresta",
				UsedInCountries = new List<string> { "au", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(int),
					IsRequired = false,
					DefaultInt = 0
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "cresta",
					DbColumnSelect = "cresta",
					DbAggregateSelectA = "cresta",
					DbAggregateSelectB = string.Empty,

					HeaderName = "Cresta",
					Aggregatable = false,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = "",
					TextAlignment = "Right"
				}
			},

			[EnumResolution.ICA] = new ColumnItem
			{
				ColumnId = "IcaZone",
				UsedInCountries = new List<string> { "au" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(int),
					IsRequired = false,
					DefaultInt = 0
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "ica_zone",
					DbColumnSelect = "ica_zone",
					DbAggregateSelectA = "ica_zone",
					DbAggregateSelectB = string.Empty,

					HeaderName = "ICA Zone",
					Aggregatable = false,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = "",
					TextAlignment = "Right"
				}
			},

			[EnumResolution.Shikuchoson] = new ColumnItem
			{
				ColumnId = "Shikuchoson",
				UsedInCountries = new List<string> { "jp" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(int),
					IsRequired = false,
					DefaultInt = 0
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "code",
					DbColumnSelect = "code",
					DbAggregateSelectA = "code",
					DbAggregateSelectB = string.Empty,

					HeaderName = "Shikuchoson",
					Aggregatable = false,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = "",
					TextAlignment = "Right"
				}
			},

			[EnumResolution.Todofuken] = new ColumnItem
			{
				ColumnId = "Todofuken",
				UsedInCountries = new List<string> { "jp" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(int),
					IsRequired = false,
					DefaultInt = 0
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "code",
					DbColumnSelect = "code",
					DbAggregateSelectA = "code",
					DbAggregateSelectB = string.Empty,

					HeaderName = "Todofuken",
					Aggregatable = false,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = "",
					TextAlignment = "Right"
				}
			},

			[EnumResolution.Latitude] = new ColumnItem
			{
				ColumnId = "Latitude",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 0.0M,
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "latitude",
					DbColumnSelect = "latitude",
					DbAggregateSelectA = "lat",
					DbAggregateSelectB = string.Empty,
					HeaderName = "Latitude",
					Aggregatable = false,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = "{0:F2}",
					TextAlignment = "Right"
				}
			},

			[EnumResolution.Longitude] = new ColumnItem
			{
				ColumnId = "Longitude",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 0.0M,
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "longitude",
					DbColumnSelect = "longitude",
					DbAggregateSelectA = "long",
					DbAggregateSelectB = string.Empty,

					HeaderName = "Longitude",
					Aggregatable = false,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = "",
					TextAlignment = "Right"
				}
			},
		};

		/// <summary>
		/// Gives the database column names of all resolution columns, once each. It is also the
		/// first half of AllPortfolioColumns.
		/// </summary>
		public static IEnumerable<string> GetResolutionInputColumns()
		{
			// Distinct folds the shared "code" name, so the eleven entries give ten names. The
			// query is deferred: it reads the dictionary each time it is enumerated, so it
			// reflects later changes to ResolutionColumns. Dictionary enumeration order is not
			// guaranteed, so callers that need a stable order must sort, as AllPortfolioColumns
			// does.
			return ResolutionColumns.Values.Select(rc => rc.Descriptor.DbColumnName).Distinct();
		}

		/// <summary>
		/// The default for the portfolio currency column in OtherColumns. As a const it is compiled
		/// into each place that reads it, so changing it needs those callers rebuilt. The structure
		/// currency column uses its own default of "AUD" instead.
		/// </summary>
		public const string DefaultCurrencyString = @"---";

		/// <summary>
		/// The loc_id entry in OtherColumns copies this value into its DefaultString when the class
		/// initialises. Because the field is not readonly, a later reassignment changes only
		/// readers of DefaultLocId, not that stored default. If this declaration moved below
		/// OtherColumns, the initialiser would read it before assignment and store null.
		/// </summary>
		internal static string DefaultLocId = @"unknown loc_id"; // this id needs to not conflic with any real ones we might put in, but we want it to sort in with the regular loc ids. so it needs to work with special characters properly.
		/// <summary>
		/// The decimal constructor builds a 96-bit integer from the low, middle and high 32-bit
		/// words, with a positive sign and scale 0, so the value has no fractional digits. It is
		/// the DefaultDecimal for every per-cover, per-peril and volcano limit in OtherColumns and
		/// for the structure "limit" column. It must stay declared above both lists, or their
		/// initialisers would read decimal zero instead.
		/// </summary>
		private static readonly decimal MaxLimit = new decimal(1241513984, 370409800, 542101, false, 0);

		/// <summary>
		/// Portfolio attribute columns, 47 entries, each with a ColumnId equal to its DbColumnName
		/// and unique within the list. Summed money columns and no_risks split their aggregate
		/// expression: A + B, for example "sum(motor_limit" + ") as motor_limit", reads
		/// "sum(motor_limit) as motor_limit". Only these summed entries set IsDistributedAggregate.
		/// Ratio, height and weight columns put a whole "avg(x) as x" in A with an empty B, and are
		/// aggregatable but not distributed. high_rise and structure_type select the constant "0 as
		/// ...". deductible_type, limit_type and currency set no aggregate fragments.
		/// </summary>
		public static readonly List<ColumnItem> OtherColumns = new List<ColumnItem>
		{
			new ColumnItem
			{
				// line_of_business is the only enumerated string in this list: Residential,
				// Commercial or Industrial, defaulting to Residential. The per-cover and per-peril
				// limits default to MaxLimit and the matching deductibles to 0. The plain
				// deductible and limit entries set DefaultDecimalOrNull to null instead, and
				// no_risks sets no default value. Integer bounds are building_type_id 1 to 4,
				// structure_type 0 to 36, and year_built 1750 to DateTime.Now.Year. That year is
				// read once at class initialisation, so a process running into a new year keeps
				// the old bound. pre_post_ratio defaults to -1 with UseExternalDefault set.
				ColumnId = "line_of_business",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(string),
					IsRequired = false,
					DefaultString = "Residential",
					ValidStrings = new[] {"Residential", "Commercial", "Industrial"}
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "line_of_business",
					DbColumnSelect = "line_of_business",
					DbAggregateSelectA = "line_of_business",
					DbAggregateSelectB = string.Empty,

					HeaderName = "Line Of Business",
					Aggregatable = false,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = "",
					TextAlignment = "Y"
				}
			},

			new ColumnItem
			{
				ColumnId = "building_sum_insured",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 0.0M,
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "building_sum_insured",
					DbColumnSelect = "building_sum_insured",
					DbAggregateSelectA = "sum(building_sum_insured",
					DbAggregateSelectB = ") as building_sum_insured",

					HeaderName = "Building Sum Insured",
					Aggregatable = true,
					IsDistributedAggregate = true
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "contents_sum_insured",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 0.0M,
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "contents_sum_insured",
					DbColumnSelect = "contents_sum_insured",
					DbAggregateSelectA = "sum(contents_sum_insured",
					DbAggregateSelectB = ") as contents_sum_insured",

					HeaderName = "Contents Sum Insured",
					Aggregatable = true,
					IsDistributedAggregate = true
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right" 
				}
			},

			new ColumnItem
			{
				ColumnId = "business_interruption_sum_insured",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 0.0M,
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "business_interruption_sum_insured",
					DbColumnSelect = "business_interruption_sum_insured",
					DbAggregateSelectA = "sum(business_interruption_sum_insured",
					DbAggregateSelectB = ") as business_interruption_sum_insured",

					HeaderName = "Business Interruption",
					Aggregatable = true,
					IsDistributedAggregate = true
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "motor_sum_insured",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 0.0M,
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "motor_sum_insured",
					DbColumnSelect = "motor_sum_insured",
					DbAggregateSelectA = "sum(motor_sum_insured",
					DbAggregateSelectB = ") as motor_sum_insured",

					HeaderName = "Motor Sum Insured",
					Aggregatable = true,
					IsDistributedAggregate = true
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "no_risks",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultToNull = true,
					LocPropertyDecimalSetter = (p, val) => p.NumRisks = val
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "no_risks",
					DbColumnSelect = "no_risks",
					DbAggregateSelectA = "sum(no_risks",
					DbAggregateSelectB = ") as no_risks",

					HeaderName = "Number of Risks",
					Aggregatable = true,
					IsDistributedAggregate = true
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:F2}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "loc_id",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(string),
					IsRequired = false,
					DefaultToNull = false,
					DefaultString = DefaultLocId
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "loc_id",
					DbColumnSelect = "loc_id",
					DbAggregateSelectA = "loc_id",
					DbAggregateSelectB = string.Empty,
					HeaderName = "Location ID",
					Aggregatable = false,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = "",
					TextAlignment = "Y"
				}
			},

			new ColumnItem
			{
				ColumnId = "deductible",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultToNull = true,
					DefaultDecimalOrNull = null
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "deductible",
					DbColumnSelect = "deductible",
					DbAggregateSelectA = "sum(deductible",
					DbAggregateSelectB = ") as deductible",

					HeaderName = "Deductible",
					Aggregatable = true,
					IsDistributedAggregate = true
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "limit",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultToNull = true,
					DefaultDecimalOrNull = null,
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "limit",
					DbColumnSelect = "limit",
					DbAggregateSelectA = "sum(limit",
					DbAggregateSelectB = ") as limit",

					HeaderName = "Limit",
					Aggregatable = true,
					IsDistributedAggregate = true
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "building_deductible",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultToNull = true,
					DefaultDecimal = 0.0M,
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "building_deductible",
					DbColumnSelect = "building_deductible",
					DbAggregateSelectA = "sum(building_deductible",
					DbAggregateSelectB = ") as building_deductible",

					HeaderName = "Building Deductible",
					Aggregatable = true,
					IsDistributedAggregate = true
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "contents_deductible",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultToNull = true,
					DefaultDecimal = 0.0M,
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "contents_deductible",
					DbColumnSelect = "contents_deductible",
					DbAggregateSelectA = "sum(contents_deductible",
					DbAggregateSelectB = ") as contents_deductible",

					HeaderName = "Contents Deductible",
					Aggregatable = true,
					IsDistributedAggregate = true
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "business_interruption_deductible",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultToNull = true,
					DefaultDecimal = 0.0M,
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "business_interruption_deductible",
					DbColumnSelect = "business_interruption_deductible",
					DbAggregateSelectA = "sum(business_interruption_deductible",
					DbAggregateSelectB = ") as business_interruption_deductible",

					HeaderName = "Business Interruption Deductible",
					Aggregatable = true,
					IsDistributedAggregate = true
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "motor_deductible",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultToNull = true,
					DefaultDecimal = 0.0M,
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "motor_deductible",
					DbColumnSelect = "motor_deductible",
					DbAggregateSelectA = "sum(motor_deductible",
					DbAggregateSelectB = ") as motor_deductible",

					HeaderName = "Motor Deductible",
					Aggregatable = true,
					IsDistributedAggregate = true
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "building_limit",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultToNull = true,
					DefaultDecimal = MaxLimit,
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "building_limit",
					DbColumnSelect = "building_limit",
					DbAggregateSelectA = "sum(building_limit",
					DbAggregateSelectB = ") as building_limit",

					HeaderName = "Building Limit",
					Aggregatable = true,
					IsDistributedAggregate = true
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "contents_limit",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultToNull = true,
					DefaultDecimal = MaxLimit,
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "contents_limit",
					DbColumnSelect = "contents_limit",
					DbAggregateSelectA = "sum(contents_limit",
					DbAggregateSelectB = ") as contents_limit",

					HeaderName = "Contents Limit",
					Aggregatable = true,
					IsDistributedAggregate = true
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "business_interruption_limit",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultToNull = true,
					DefaultDecimal = MaxLimit,
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "business_interruption_limit",
					DbColumnSelect = "business_interruption_limit",
					DbAggregateSelectA = "sum(business_interruption_limit",
					DbAggregateSelectB = ") as business_interruption_limit",

					HeaderName = "Business Interruption Limit",
					Aggregatable = true,
					IsDistributedAggregate = true
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "motor_limit",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultToNull = true,
					DefaultDecimal = MaxLimit,
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "motor_limit",
					DbColumnSelect = "motor_limit",
					DbAggregateSelectA = "sum(motor_limit",
					DbAggregateSelectB = ") as motor_limit",

					HeaderName = "Motor Limit",
					Aggregatable = true,
					IsDistributedAggregate = true
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "deductible_type",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(string),
					IsRequired = false,
					DefaultString = EnumDeductibleLimitTypeUtil.GetDeductibleLimitTypeName(EnumDeductibleLimitType.Cover),
					FinPropertyStringSetter = (p, val) => p.DeductibleType = EnumDeductibleLimitTypeUtil
						.GetDeductibleLimitType(val)
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "deductible_type",
					DbColumnSelect = "deductible_type",
					HeaderName = "Deductible Type",
					Aggregatable = false,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = "",
					TextAlignment = "Y"
				}
			},

			new ColumnItem
			{
				ColumnId = "limit_type",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(string),
					IsRequired = false,
					DefaultString = EnumDeductibleLimitTypeUtil.GetDeductibleLimitTypeName(EnumDeductibleLimitType.Cover),
					FinPropertyStringSetter = (p, val) => p.LimitType = EnumDeductibleLimitTypeUtil
						.GetDeductibleLimitType(val)
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "limit_type",
					DbColumnSelect = "limit_type",
					HeaderName = "Limit Type",
					Aggregatable = false,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = "",
					TextAlignment = "Y"
				}
			},

			new ColumnItem
			{
				ColumnId = "currency",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(string),
					IsRequired = false,
					DefaultString = DefaultCurrencyString
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "currency",
					DbColumnSelect = "currency",
					HeaderName = "Currency",
					Aggregatable = false,
					IsDistributedAggregate = false,
					DbColumnType = "CHAR(3)"
				},
				Format = new GridFormat
				{
					StringFormat = "",
					TextAlignment = "Y"
				}
			},

			new ColumnItem
			{
				ColumnId = "flood_deductible",
				UsedInCountries = new List<string> { "au" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 0.0M,
					DefaultToNull = true
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "flood_deductible",
					DbColumnSelect = "flood_deductible",
					DbAggregateSelectA = "sum(flood_deductible",
					DbAggregateSelectB = ") as flood_deductible",

					HeaderName = "Flood Deductible",
					Aggregatable = true,
					IsDistributedAggregate = true
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "hail_deductible",
				UsedInCountries = new List<string> { "au" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 0.0M,
					DefaultToNull = true
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "hail_deductible",
					DbColumnSelect = "hail_deductible",
					DbAggregateSelectA = "sum(hail_deductible",
					DbAggregateSelectB = ") as hail_deductible",

					HeaderName = "Hail Deductible",
					Aggregatable = true,
					IsDistributedAggregate = true
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "bushfire_deductible",
				UsedInCountries = new List<string> { "au" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 0.0M,
					DefaultToNull = true
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "bushfire_deductible",
					DbColumnSelect = "bushfire_deductible",
					DbAggregateSelectA = "sum(bushfire_deductible",
					DbAggregateSelectB = ") as bushfire_deductible",

					HeaderName = "Bushfire Deductible",
					Aggregatable = true,
					IsDistributedAggregate = true
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "quake_deductible",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 0.0M,
					DefaultToNull = true
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "quake_deductible",
					DbColumnSelect = "quake_deductible",
					DbAggregateSelectA = "sum(quake_deductible",
					DbAggregateSelectB = ") as quake_deductible",

					HeaderName = "Earthquake Deductible",
					Aggregatable = true,
					IsDistributedAggregate = true
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "cyclone_deductible",
				UsedInCountries = new List<string> { "au" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 0.0M,
					DefaultToNull = true
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "cyclone_deductible",
					DbColumnSelect = "cyclone_deductible",
					DbAggregateSelectA = "sum(cyclone_deductible",
					DbAggregateSelectB = ") as cyclone_deductible",

					HeaderName = "Cyclone Deductible",
					Aggregatable = true,
					IsDistributedAggregate = true
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "flood_limit",
				UsedInCountries = new List<string> { "au" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = MaxLimit,
					DefaultToNull = true
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "flood_limit",
					DbColumnSelect = "flood_limit",
					DbAggregateSelectA = "sum(flood_limit",
					DbAggregateSelectB = ") as flood_limit",

					HeaderName = "Flood Limit",
					Aggregatable = true,
					IsDistributedAggregate = true
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "hail_limit",
				UsedInCountries = new List<string> { "au" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = MaxLimit,
					DefaultToNull = true
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "hail_limit",
					DbColumnSelect = "hail_limit",
					DbAggregateSelectA = "sum(hail_limit",
					DbAggregateSelectB = ") as hail_limit",

					HeaderName = "Hail Limit",
					Aggregatable = true,
					IsDistributedAggregate = true
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "bushfire_limit",
				UsedInCountries = new List<string> { "au" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = MaxLimit,
					DefaultToNull = true
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "bushfire_limit",
					DbColumnSelect = "bushfire_limit",
					DbAggregateSelectA = "sum(bushfire_limit",
					DbAggregateSelectB = ") as bushfire_limit",

					HeaderName = "Bushfire Limit",
					Aggregatable = true,
					IsDistributedAggregate = true
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "quake_limit",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = MaxLimit,
					DefaultToNull = true
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "quake_limit",
					DbColumnSelect = "quake_limit",
					DbAggregateSelectA = "sum(quake_limit",
					DbAggregateSelectB = ") as quake_limit",

					HeaderName = "Earthquake Limit",
					Aggregatable = true,
					IsDistributedAggregate = true
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "cyclone_limit",
				UsedInCountries = new List<string> { "au" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = MaxLimit,
					DefaultToNull = true
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "cyclone_limit",
					DbColumnSelect = "cyclone_limit",
					DbAggregateSelectA = "sum(cyclone_limit",
					DbAggregateSelectB = ") as cyclone_limit",

					HeaderName = "Cyclone Limit",
					Aggregatable = true,
					IsDistributedAggregate = true
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "floor_height",
				UsedInCountries = new List<string> { "au" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 0.3M,
					DefaultToNull = true,
					LocPropertyDecimalSetter = (p, val) => p.FloorHeight = val
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "floor_height",
					DbColumnSelect = "floor_height",
					DbAggregateSelectA = "avg(floor_height) as floor_height",
					DbAggregateSelectB = string.Empty,
					HeaderName = "Floor Height",
					Aggregatable = true,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:F2}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "building_type_id",
				UsedInCountries = new List<string> { "au" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(int),
					IsRequired = false,
					DefaultInt = 1,
					MinInt = 1,
					MaxInt = 4,
					DefaultToNull = true,
					LocPropertyIntSetter = (p, val) => p.BuildingTypeId = val
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "building_type_id",
					DbColumnSelect = "building_type_id",
					DbAggregateSelectA = "building_type_id",
					DbAggregateSelectB = string.Empty,
					HeaderName = "Building Type",
					Aggregatable = false,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:D}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "year_built",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(int),
					IsRequired = false,
					DefaultInt = -1,
					MinInt = 1750,
					MaxInt = DateTime.Now.Year,
					DefaultToNull = true,
					LocPropertyIntSetter = (p, val) => p.YearBuilt = val
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "year_built",
					DbColumnSelect = "year_built",
					DbAggregateSelectA = "year_built",
					DbAggregateSelectB = string.Empty,
					HeaderName = "Year Built",
					Aggregatable = false,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:D}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "pre_post_ratio",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = -1M,
					DefaultToNull = true,
					UseExternalDefault = true,
					LocPropertyDecimalSetter = (p, val) => p.PrePostRatio = val
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "pre_post_ratio",
					DbColumnSelect = "pre_post_ratio",
					DbAggregateSelectA = "avg(pre_post_ratio) as pre_post_ratio",
					DbAggregateSelectB = string.Empty,
					HeaderName = "Pre-Post Ratio",
					Aggregatable = true,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:F2}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "high_rise",
				UsedInCountries = new List<string> { "au" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(bool),
					IsRequired = false,
					DefaultBool = false,
					DefaultToNull = true,
					LocPropertyBoolSetter = (p, val) => p.Highrise = val
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "high_rise",
					DbColumnSelect = "high_rise",
					DbAggregateSelectA = "0 as high_rise",
					DbAggregateSelectB = string.Empty,
					HeaderName = "High Rise",
					Aggregatable = false,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = "",
					TextAlignment = "Y"
				}
			},

			new ColumnItem
			{
				ColumnId = "structure_type",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(int),
					IsRequired = false,
					DefaultInt = 0,
					MinInt = 0,
					MaxInt = 36,
					DefaultToNull = true,
					LocPropertyIntSetter = (p, val) => p.StructureType = val
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "structure_type",
					DbColumnSelect = "structure_type",
					DbAggregateSelectA = "0 as structure_type",
					DbAggregateSelectB = string.Empty,
					HeaderName = "Structure Type",
					Aggregatable = false,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = "",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "volcano_deductible",
				UsedInCountries = new List<string> { "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 0.0M,
					DefaultToNull = true
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "volcano_deductible",
					DbColumnSelect = "volcano_deductible",
					DbAggregateSelectA = "sum(volcano_deductible",
					DbAggregateSelectB = ") as volcano_deductible",

					HeaderName = "Volcano Deductible",
					Aggregatable = true,
					IsDistributedAggregate = true
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "volcano_limit",
				UsedInCountries = new List<string> { "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = MaxLimit,
					DefaultToNull = true
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "volcano_limit",
					DbColumnSelect = "volcano_limit",
					DbAggregateSelectA = "sum(volcano_limit",
					DbAggregateSelectB = ") as volcano_limit",

					HeaderName = "Volcano Limit",
					Aggregatable = true,
					IsDistributedAggregate = true
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "low_rise_weight",
				UsedInCountries = new List<string> { "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 1.0M,
					DefaultToNull = true,
					LocPropertyDecimalSetter = (p, val) => p.LowRiseWeight = val
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "low_rise_weight",
					DbColumnSelect = "low_rise_weight",
					DbAggregateSelectA = "avg(low_rise_weight) as low_rise_weight",
					DbAggregateSelectB = string.Empty,
					HeaderName = "Low Rise Weight",
					Aggregatable = true,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:F2}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "mid_rise_weight",
				UsedInCountries = new List<string> { "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 1.0M,
					DefaultToNull = true,
					LocPropertyDecimalSetter = (p, val) => p.MidRiseWeight = val
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "mid_rise_weight",
					DbColumnSelect = "mid_rise_weight",
					DbAggregateSelectA = "avg(mid_rise_weight) as mid_rise_weight",
					DbAggregateSelectB = string.Empty,
					HeaderName = "Mid Rise Weight",
					Aggregatable = true,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:F2}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "high_rise_weight",
				UsedInCountries = new List<string> { "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 1.0M,
					DefaultToNull = true,
					LocPropertyDecimalSetter = (p, val) => p.HighRiseWeight = val
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "high_rise_weight",
					DbColumnSelect = "high_rise_weight",
					DbAggregateSelectA = "avg(high_rise_weight) as high_rise_weight",
					DbAggregateSelectB = string.Empty,
					HeaderName = "High Rise Weight",
					Aggregatable = true,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:F2}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "wood_construction_weight",
				UsedInCountries = new List<string> { "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 1.0M,
					DefaultToNull = true,
					LocPropertyDecimalSetter = (p, val) => p.WoodConstructionWeight = val
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "wood_construction_weight",
					DbColumnSelect = "wood_construction_weight",
					DbAggregateSelectA = "avg(wood_construction_weight) as wood_construction_weight",
					DbAggregateSelectB = string.Empty,
					HeaderName = "Wood Construction Weight",
					Aggregatable = true,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:F2}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "rc_construction_weight",
				UsedInCountries = new List<string> { "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 1.0M,
					DefaultToNull = true,
					LocPropertyDecimalSetter = (p, val) => p.RcConstructionWeight = val
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "rc_construction_weight",
					DbColumnSelect = "rc_construction_weight",
					DbAggregateSelectA = "avg(rc_construction_weight) as rc_construction_weight",
					DbAggregateSelectB = string.Empty,
					HeaderName = "Reinforced Concrete Construction Weight",
					Aggregatable = true,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:F2}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "steel_construction_weight",
				UsedInCountries = new List<string> { "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 1.0M,
					DefaultToNull = true,
					LocPropertyDecimalSetter = (p, val) => p.SteelConstructionWeight = val
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "steel_construction_weight",
					DbColumnSelect = "steel_construction_weight",
					DbAggregateSelectA = "avg(steel_construction_weight) as steel_construction_weight",
					DbAggregateSelectB = string.Empty,
					HeaderName = "Steel Construction Weight",
					Aggregatable = true,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:F2}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "src_construction_weight",
				UsedInCountries = new List<string> { "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 1.0M,
					DefaultToNull = true,
					LocPropertyDecimalSetter = (p, val) => p.SrcConstructionWeight = val
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "src_construction_weight",
					DbColumnSelect = "src_construction_weight",
					DbAggregateSelectA = "avg(src_construction_weight) as src_construction_weight",
					DbAggregateSelectB = string.Empty,
					HeaderName = "Steel Reinforced Concrete Construction Weight",
					Aggregatable = true,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:F2}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "cb_construction_weight",
				UsedInCountries = new List<string> { "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 1.0M,
					DefaultToNull = true,
					LocPropertyDecimalSetter = (p, val) => p.CbConstructionWeight = val
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "cb_construction_weight",
					DbColumnSelect = "cb_construction_weight",
					DbAggregateSelectA = "avg(cb_construction_weight) as cb_construction_weight",
					DbAggregateSelectB = string.Empty,
					HeaderName = "Concrete Block Construction Weight",
					Aggregatable = true,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:F2}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "other_construction_weight",
				UsedInCountries = new List<string> { "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 1.0M,
					DefaultToNull = true,
					LocPropertyDecimalSetter = (p, val) => p.OtherConstructionWeight = val
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "other_construction_weight",
					DbColumnSelect = "other_construction_weight",
					DbAggregateSelectA = "avg(other_construction_weight) as other_construction_weight",
					DbAggregateSelectB = string.Empty,
					HeaderName = "Other Construction Weight",
					Aggregatable = true,
					IsDistributedAggregate = false
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:F2}",
					TextAlignment = "Right"
				}
			},
		};

		/// <summary>
		/// Structure columns, 16 entries with unique ColumnIds. Unlike OtherColumns, every entry
		/// gives a DbColumnType: decimals map to FLOAT, strings to VARCHAR or CHAR(3). None is
		/// aggregatable, and none sets aggregate select fragments. agg_out_id is the only required
		/// entry, has no default, and is typed "VARCHAR(100) NOT NULL". method, filter and
		/// filter_type are enumerated, defaulting to "*", "*" and "SUB". Those three and the
		/// monetary decimals set DoNotWarnBlanks, while share (default 1.0), currency, loc_id and
		/// agg_in_id do not.
		/// </summary>
		public static readonly List<ColumnItem> StructureColumns = new List<ColumnItem>
		{
			new ColumnItem
			{
				// This loc_id shares its ColumnId with the OtherColumns entry but differs from it:
				// DefaultToNull is set, there is no DefaultString, and the type is VARCHAR(100).
				// currency, deductible and limit also appear in both lists. ColumnType searches
				// OtherColumns first, so for these shared IDs it returns the portfolio entry's
				// type, which today is the same string or decimal.
				ColumnId = "loc_id",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(string),
					IsRequired = false,
					DefaultToNull = true
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "loc_id",
					DbColumnSelect = "loc_id",
					HeaderName = "Location ID",
					Aggregatable = false,
					IsDistributedAggregate = false,
					DbColumnType = "VARCHAR(100)"
				},
				Format = new GridFormat
				{
					StringFormat = "",
					TextAlignment = "Y"
				}
			},

			new ColumnItem
			{
				ColumnId = "agg_in_id",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(string),
					IsRequired = false,
					DefaultToNull = true
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "agg_in_id",
					DbColumnSelect = "agg_in_id",
					HeaderName = "Aggregate ID In",
					Aggregatable = false,
					IsDistributedAggregate = false,
					DbColumnType = "VARCHAR(100)"
				},
				Format = new GridFormat
				{
					StringFormat = "",
					TextAlignment = "Y"
				}
			},

			new ColumnItem
			{
				ColumnId = "agg_out_id",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(string),
					IsRequired = true
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "agg_out_id",
					DbColumnSelect = "agg_out_id",
					HeaderName = "Aggregate ID out",
					Aggregatable = false,
					IsDistributedAggregate = false,
					DbColumnType = "VARCHAR(100) NOT NULL"
				},
				Format = new GridFormat
				{
					StringFormat = "",
					TextAlignment = "Y"
				}
			},

			new ColumnItem
			{
				ColumnId = "method",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(string),
					IsRequired = false,
					DefaultString = "*",
					ValidStrings = new string[] { "*", "XoL", "P", "QS", "SS" },
					DoNotWarnBlanks = true
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "method",
					DbColumnSelect = "method",
					HeaderName = "Aggregation method",
					Aggregatable = false,
					IsDistributedAggregate = false,
					DbColumnType = "VARCHAR(50)"
				},
				Format = new GridFormat
				{
					StringFormat = "",
					TextAlignment = "Y"
				}
			},

			new ColumnItem
			{
				ColumnId = "filter",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(string),
					IsRequired = false,
					DefaultString = "*",
					ValidStrings = new string[] { "*", "FL", "BF", "HA", "EQ", "CY", "VO" },
					DoNotWarnBlanks = true
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "filter",
					DbColumnSelect = "filter",
					HeaderName = "Peril Filter",
					Aggregatable = false,
					IsDistributedAggregate = false,
					DbColumnType = "VARCHAR(50)"
				},
				Format = new GridFormat
				{
					StringFormat = "",
					TextAlignment = "Y"
				}
			},

			new ColumnItem
			{
				ColumnId = "filter_type",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(string),
					IsRequired = false,
					DefaultString = "SUB",
					ValidStrings = new string[] { "SUB", "EXC" },
					DoNotWarnBlanks = true
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "filter_type",
					DbColumnSelect = "filter_type",
					HeaderName = "Filter Type",
					Aggregatable = false,
					IsDistributedAggregate = false,
					DbColumnType = "VARCHAR(50)"
				},
				Format = new GridFormat
				{
					StringFormat = "",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "share",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 1.0M,
					DefaultToNull = true
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "share",
					DbColumnSelect = "share",
					HeaderName = "Share Per Cent",
					Aggregatable = false,
					IsDistributedAggregate = false,
					DbColumnType = "FLOAT"
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:F2}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "currency",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(string),
					IsRequired = false,
					DefaultString = "AUD"
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "currency",
					DbColumnSelect = "currency",
					HeaderName = "Currency",
					Aggregatable = false,
					IsDistributedAggregate = false,
					DbColumnType = "CHAR(3)"
				},
				Format = new GridFormat
				{
					StringFormat = "",
					TextAlignment = "Y"
				}
			},

			new ColumnItem
			{
				ColumnId = "deductible",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 0.0M,
					DefaultToNull = true,
					DoNotWarnBlanks = true
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "deductible",
					DbColumnSelect = "deductible",
					HeaderName = "Deductible",
					Aggregatable = false,
					IsDistributedAggregate = false,
					DbColumnType = "FLOAT"
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "percent_deductible",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 0.0M,
					DefaultToNull = true,
					DoNotWarnBlanks = true
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "percent_deductible",
					DbColumnSelect = "percent_deductible",
					HeaderName = "Percent Loss Deductible",
					Aggregatable = false,
					IsDistributedAggregate = false,
					DbColumnType = "FLOAT"
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "excess",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 0.0M,
					DefaultToNull = true,
					DoNotWarnBlanks = true
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "excess",
					DbColumnSelect = "excess",
					HeaderName = "Excess",
					Aggregatable = false,
					IsDistributedAggregate = false,
					DbColumnType = "FLOAT"
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "limit",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = MaxLimit,
					DefaultToNull = true,
					DoNotWarnBlanks = true
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "limit",
					DbColumnSelect = "limit",
					HeaderName = "Limit",
					Aggregatable = false,
					IsDistributedAggregate = false,
					DbColumnType = "FLOAT"
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "max_deductible",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 0.0M,
					DefaultToNull = true,
					DoNotWarnBlanks = true
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "max_deductible",
					DbColumnSelect = "max_deductible",
					HeaderName = "Maximum Deductible",
					Aggregatable = false,
					IsDistributedAggregate = false,
					DbColumnType = "FLOAT"
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "min_deductible",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 0.0M,
					DefaultToNull = true,
					DoNotWarnBlanks = true
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "min_deductible",
					DbColumnSelect = "min_deductible",
					HeaderName = "Minimum Deductible",
					Aggregatable = false,
					IsDistributedAggregate = false,
					DbColumnType = "FLOAT"
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "franchise",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 0.0M,
					DefaultToNull = true,
					DoNotWarnBlanks = true
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "franchise",
					DbColumnSelect = "franchise",
					HeaderName = "Franchise Deductible",
					Aggregatable = false,
					IsDistributedAggregate = false,
					DbColumnType = "FLOAT"
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},

			new ColumnItem
			{
				ColumnId = "aad",
				UsedInCountries = new List<string> { "au", "jp", "nz" },
				InputFormat = new InputFormat
				{
					TargetType = typeof(decimal),
					IsRequired = false,
					DefaultDecimal = 0.0M,
					DefaultToNull = true,
					DoNotWarnBlanks = true
				},
				Descriptor = new ColumnDescriptor
				{
					DbColumnName = "aad",
					DbColumnSelect = "aad",
					HeaderName = "Annual Aggregate Deductible",
					Aggregatable = false,
					IsDistributedAggregate = false,
					DbColumnType = "FLOAT"
				},
				Format = new GridFormat
				{
					StringFormat = @"{0:C0}",
					TextAlignment = "Right"
				}
			},
		};

		/// <summary>
		/// Looks up a portfolio column by ColumnId only, so structure-only IDs such as "share" and
		/// resolution names such as "postcode" give null. InputFormat must be a reference type for
		/// the null-conditional result to convert to the return type. The caller therefore receives
		/// the catalogue's own object, setter delegates included: for example, deductible_type's
		/// setter turns text into an enum through
		/// EnumDeductibleLimitTypeUtil.GetDeductibleLimitType. Changes made through the returned
		/// object are seen by every later reader.
		/// </summary>
		public static InputFormat OtherColumnInputFormat(string key)
		{
			// SingleOrDefault throws InvalidOperationException if two OtherColumns entries ever
			// share a ColumnId, so the IDs must stay unique. An unmatched key yields null through
			// the ?. operator rather than an exception.
			return OtherColumns.SingleOrDefault(oc => oc.ColumnId == key)?.InputFormat;
		}

		/// <summary>
		/// Returns every portfolio column's database name, resolution and attribute columns
		/// together, sorted. The result is a fresh List on each call, so callers can modify it
		/// without touching the catalogue.
		/// </summary>
		public static IEnumerable<string> AllPortfolioColumns()
		{
			// ToList materialises the deferred query into a new list. That gives a mutable copy
			// for the AddRange and Sort that follow, currently ten names.
			var ret = GetResolutionInputColumns().ToList();
			// Appends the 47 OtherColumns names, giving 57 in all. No de-duplication happens
			// across the two sources, so a DbColumnName shared by a resolution and an attribute
			// column would appear twice. The current sets do not overlap.
			ret.AddRange(OtherColumns.Select(c => c.Descriptor.DbColumnName));
			// List.Sort with no comparer uses the default string comparer, which is
			// culture-sensitive rather than ordinal, so the order can depend on the current
			// culture. For example, "address_id" comes before "building_sum_insured".
			ret.Sort();
			// Returned typed as IEnumerable, but it is the sorted List itself, fully built before
			// the return.
			return ret;
		}

		/// <summary>
		/// Returns the 16 structure column database names, sorted. Like AllPortfolioColumns, it
		/// builds a new list on every call.
		/// </summary>
		public static IEnumerable<string> AllStructureColumns()
		{
			// Starts empty, so only StructureColumns feeds the result. Resolution columns are not
			// included here.
			var ret = new List<string>();
			// AddRange enumerates the projection once. The names are unique, so no filtering is
			// needed, and the result holds 16 entries.
			ret.AddRange(StructureColumns.Select(c => c.Descriptor.DbColumnName));
			// Uses the same culture-sensitive default ordering, giving "aad", "agg_in_id",
			// "agg_out_id" first.
			ret.Sort();
			// The sorted list is returned as IEnumerable without further copying.
			return ret;
		}

		public static string InputColumn(EnumResolution res)
		{
			// The dictionary indexer throws KeyNotFoundException for any EnumResolution value that
			// has no entry in ResolutionColumns, instead of returning null.
			return ResolutionColumns[res].Descriptor.DbColumnName;
		}

		/// <summary>
		/// Gives the parsing rules for a resolution column. It fails the same way as InputColumn
		/// when the resolution has no entry.
		/// </summary>
		public static InputFormat ReolutionColumnInputFormat(EnumResolution res)
		{
			// Returns the stored InputFormat object itself, so callers share it with the
			// catalogue. Country's ValidStrings array, for instance, is the same instance every
			// caller sees.
			return ResolutionColumns[res].InputFormat;
		}

		/// <summary>
		/// Resolves a column's CLR type by searching three sources in a fixed order: resolution
		/// columns matched by DbColumnName, then OtherColumns and StructureColumns matched by
		/// ColumnId. Examples: "postcode" gives int; "Postcode", a ColumnId that no stage matches
		/// by its key, throws; "loc_id" gives string from OtherColumns; "share" gives decimal from
		/// StructureColumns.
		/// </summary>
		public static Type ColumnType(string columnId)
		{
			var resCol = ResolutionColumns.Values.FirstOrDefault(n => n.Descriptor.DbColumnName == columnId);
			// Returning here means a resolution name shadows any later column with the same
			// identifier.
			if (resCol != null) return resCol.InputFormat.TargetType;

			// Searched before StructureColumns, so for shared IDs (loc_id, currency, deductible,
			// limit) the portfolio entry wins. SingleOrDefault throws if the list ever holds a
			// duplicate ColumnId.
			var otherCol = OtherColumns.SingleOrDefault(o => o.ColumnId == columnId);
			// For example, "year_built" gives int and "high_rise" gives bool.
			if (otherCol != null) return otherCol.InputFormat.TargetType;

			// Reached only for IDs found in neither earlier source, such as "agg_out_id", "method"
			// or "aad".
			var structureCol = StructureColumns.SingleOrDefault(s => s.ColumnId == columnId);
			// Structure columns here are string or decimal, so this branch yields one of those two
			// types.
			if (structureCol != null) return structureCol.InputFormat.TargetType;

			// An identifier unknown to all three sources, including a ColumnId that only
			// resolution entries use, ends here. nameof supplies "columnId" as the exception's
			// parameter name.
			throw new ArgumentOutOfRangeException(nameof(columnId));
		}
	}
}
