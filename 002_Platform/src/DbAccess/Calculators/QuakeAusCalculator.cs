/*
 * Calculates Australian earthquake losses per exposure. It maps each exposure's best resolution to
 * a region (a grid cell found through a quad tree, or a postcode, CRESTA zone or ICA zone),
 * queries that region's per-event damage quantiles for the line of business, structure type and
 * building age, and hands each event's hazard to the injected damage sampler. When PrePostRatio is
 * 0 or 1 the query reads one age's rows; otherwise it sums both age rows, weighted by the given
 * ratio or by one derived from market tables. The grid, market tables and event year and lelr
 * lookups are static Lazy caches loaded once per process, with SqliteLock serialising use of the
 * shared SQLite connections.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using Risk.Platform.Data;
using Risk.Platform.DbAccess.Accessors;
using Risk.Platform.DbAccess.Calculators.Host;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Calculators
{
	internal class QuakeAusCalculator : UniLossCalculatorBase
	{
		/// <summary>
		/// Points the damage model's year and lelr lookups at the static lazy tables, so the first
		/// lookup from any instance loads them once for all later ones.
		/// </summary>
		public QuakeAusCalculator(ConduitService conduitService, IExposureLoader loader, LossCalculationSpec spec, DamageBase<EventShakeHazard> damage)
			: base(conduitService, loader, spec)
		{
			_damage = damage;
			_damage.YearNumLookup = YearLookup;
			_damage.LelrLookup = LelrLookup;

			ModelVersionInfo = "SyvaVo " + ModelName + " v6.0 (" + EventSetParams.DescriptorId + ")";
		}

		private static float LelrLookup(int eventId)
		{
			return EventToLelr.Value[eventId];
		}

		private static int YearLookup(int eventId)
		{
			return EventToYear.Value[eventId];
		}

		/// <summary>
		/// Fails with InitErrorMessage set when the supplemental database is missing; otherwise the
		/// first call runs VerifyLocalStore through the Lazy and later calls reuse its cached
		/// result.
		/// </summary>
		protected override bool InitCalculation()
		{
			if (!Countries.HasSupplementalDb(EnumPeril.Quake, "au"))
			{
				InitErrorMessage = "QuakeAUS supplemental database not found. Check the connections window.";
				return false;
			}
			Status = "First run setup of local files. This may take a few minutes.";
			return HaveLocalFiles.Value;
		}

		/// <summary>
		/// Load one of the market ratio tables given a key that specifies which one it is.
		/// </summary>
		private static Dictionary<int, List<MarketRatio>> LoadMarketRatios(SQLiteConnection dbConnection, string res)
		{
			// Rows are grouped by region id, and each list keeps the SQL order. An age of 0 sets
			// IsPostCode, which the ratio code treats as the post side, with age 1 as the pre
			// side.
			var marketRatios = new Dictionary<int, List<MarketRatio>>();
			// The four market loaders share the SqliteMarket connection, so the lock stops one
			// from opening or closing it while another is reading.
			lock (SqliteLock)
			{
				var regionName = res;
				// The cell table is keyed by column cell_id_id, so "cell" reads cell_ratios
				// ordered by cell_id_id, while e.g. "postcode" reads postcode_ratios ordered by
				// postcode.
				if (res == "cell")
					regionName += "_id_id";
				var sql = "select * from " + res + "_ratios order by " + regionName + ";";
				dbConnection.Open();
				using (var sqliteCommand = new SQLiteCommand(sql, dbConnection))
				using (var reader = sqliteCommand.ExecuteReader())
					while (reader.Read())
					{
						var locId = Convert.ToInt32(reader[regionName]);
						if (!marketRatios.ContainsKey(locId))
							marketRatios.Add(locId, new List<MarketRatio>());
						marketRatios[locId].Add(new MarketRatio
						{
							Lob = (EnumLineOfBusiness) (byte)Convert.ToInt32(reader["lob"]),
							IsPostCode = Convert.ToInt32(reader["age"]) == 0,
							StrucutreType = Convert.ToInt32(reader["structure_type"]),
							Ratio = (float)Convert.ToDouble(reader["ratio"])
						});
					}
				dbConnection.Close();
			}
			return marketRatios;
		}

		private static QuadTree LoadQuakeGrid(SQLiteConnection dbConnection)
		{
			var quadTree = new QuadTree(15, 16, -45.64151598, 114.07990092, 1.28);
			lock (SqliteLock)
			{
				dbConnection.Open();
				new SQLiteCommand("PRAGMA key = \"<sqlite-database-key>\";", dbConnection).ExecuteNonQuery();
				using (var sqliteCommand = new SQLiteCommand("select * from grid", dbConnection))
				using (var reader = sqliteCommand.ExecuteReader())
					while (reader.Read())
					{
						var id = Convert.ToInt32(reader["cell_id_id"]);
						var lat = Convert.ToDouble(reader["latitude"]);
						var lon = Convert.ToDouble(reader["longitude"]);
						var size = Convert.ToDouble(reader["size"]) / 2;
						quadTree.Load(id, lat, lon, size);
					}

				if (!quadTree.PostLoadTest())
					throw new DataException("Error loading QuakeAus grid");
				dbConnection.Close();
			}

			return quadTree;
		}

		private static Dictionary<string, int> LoadQuakeGridIdId(SQLiteConnection dbConnection)
		{
			var mapping = new Dictionary<string, int>(16320);
			lock (SqliteLock)
			{
				dbConnection.Open();
				new SQLiteCommand("PRAGMA key = \"<sqlite-database-key>\";", dbConnection).ExecuteNonQuery();
				using (var sqliteCommand = new SQLiteCommand("select * from grid_id_id", dbConnection))
				using (var reader = sqliteCommand.ExecuteReader())
					while (reader.Read())
					{
						var id = Convert.ToInt32(reader["id"]);
						var cellId = Convert.ToString(reader["cellid"]);
						// Add throws on a repeated cellid, so the table must hold each cell id
						// string once.
						mapping.Add(cellId, id);
					}
				dbConnection.Close();
			}
			return mapping;
		}

		protected override void CalculateLosses(IEnumerable<UniExposure> exposures, UniLossBuffer losses)
		{
			// One conduit per call, closed in finally so it is released even when sampling throws.
			var conn = Conduit.GetConduit();
            
			try
			{
				foreach (var exp in exposures)
				{
					var ehList = RetrieveShakeHazard(conn, exp);
					// TotalRowsWithNoEvent is shared and incremented atomically; an exposure lands
					// here when its region yields no hazard rows.
					if (!ehList.Any())
						Interlocked.Increment(ref TotalRowsWithNoEvent);

					foreach (var hazard in ehList)
						_damage.Sample(hazard, exp, losses, Parameters);
				}
			}
			finally
			{
				conn.Close();
			}
		}

		protected override void CalculateLossesForHost(IEnumerable<UniExposure> exposures, List<Host.LocationLosses> losses)
		{
			var conn = Conduit.GetConduit();

			try
			{
				foreach (var exp in exposures)
				{
					var ehList = RetrieveShakeHazard(conn, exp);
					if (!ehList.Any())
						Interlocked.Increment(ref TotalRowsWithNoEvent);

					var anyProcessed = false;
					foreach (var hazard in ehList)
					{
						// SampleForHost stays on the left of the OR so it runs for every hazard;
						// with the operands swapped, short-circuiting would skip sampling after
						// the first processed event.
						anyProcessed = _damage.SampleForHost(hazard, exp, losses, Parameters) || anyProcessed;
					}

					// A location with no hazards, or where no hazard was processed, counts as
					// skipped in the shared QuakeAUS progress counters.
					if (anyProcessed)
						Interlocked.Increment(ref HostCalculatorBase.CalcProgress[ModelDescriptor.QuakeAUS].ProcessedLocations);
					else
						Interlocked.Increment(ref HostCalculatorBase.CalcProgress[ModelDescriptor.QuakeAUS].SkippedLocations);
				}
			}
			finally
			{
				conn.Close();
			}
		}

		private IEnumerable<EventShakeHazard> RetrieveShakeHazard(ConduitBase conn, UniExposure exposure)
		{
			var ret = new List<EventShakeHazard>();
			string regionName;
			int key;
			// A lat/long point with no quad or with CellIdId 0 returns an empty list without
			// querying, which the callers count as no event.
			switch (exposure.BestRes)
			{
				case EnumResolution.Address:
				case EnumResolution.LatLong:
					var quad = LookupCellId((double)exposure.Latitude, (double)exposure.Longitude);
					if (quad == null)
						return ret;
					if (quad.CellIdId == 0)
						return ret;
					regionName = "cell_id_id";
					key = quad.CellIdId;
					break;
				case EnumResolution.Postcode:
					regionName = "postcode";
					// An unknown postcode maps to 0; the error is logged but the query still runs
					// with key 0.
					var geoPostcode = UniLossCalculatorBase.AusGeoPostcode(exposure.MedId.Value);
					if (geoPostcode == 0)
						UniLossCalculatorBase.Logger.Error($"Trying to use an unknown postcode in QuakeAUS: {exposure.MedId.Value} Origin file line: {exposure.OriginFileLine}");
					key = geoPostcode;
					break;
				case EnumResolution.Cresta:
					regionName = "cresta";
					key = (int)exposure.ZoneId;
					break;
				case EnumResolution.IcaZone:
					regionName = "ica_zone";
					key = (int)exposure.LrgId;
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(exposure), $"Unsupported BestRes for QuakeAUS. Value={exposure.BestRes} Origin file line: {exposure.OriginFileLine}"
						);
			}

			// Example: postcode 2000, lob 1, structure type 34 and PrePostRatio 0 give "select
			// cover, event_id, q0, …, q20 from <db>quakeaus_postcode_50k q where q.postcode = 2000
			// and q.lob = 1 and structure_type = 34 and age = 0 order by event_id, cover".
			var sql = "select " + SelectList(exposure, regionName, key) + " from ";
			sql += Countries.ModelDbName(EnumPeril.Quake, "au") + "quakeaus_" + regionName + "_50k q ";
			sql += " where q." + regionName + " = " + key + " and q.lob = " + (int)exposure.LobId;
			// SelectList, TailConditions and GroupBy must agree: PrePostRatio 0 or 1 gives plain
			// columns, an age filter and no grouping, and any other value gives weighted sums over
			// both ages, no age filter and a group by on cover and event_id.
			sql += TailConditions(exposure, regionName, key);
			sql += GroupBy(exposure);
			// The reader below starts a new hazard whenever the event id changes, so without this
			// ordering one event would be split into several hazards.
			sql += " order by event_id, cover";

			var prevEventId = -1;
			var q = new EventShakeHazard();
			using (var cmd = conn.GetCommand(sql))
			{
				cmd.CommandTimeout = LongNonQueryTimeout;
				using (var reader = cmd.ExecuteReader())
					while (reader.Read())
					{
						var eventId = Convert.ToInt32(reader["event_id"]);
						var cover = (EnumCover)(byte)Convert.ToInt32(reader["cover"]);
						if (eventId != prevEventId)
						{
							q = new EventShakeHazard
							{
								EventId = Convert.ToInt32(reader["event_id"]),
								Quantiles = new Dictionary<EnumCover, Quantiles>(3)
							};
							ret.Add(q);
							prevEventId = eventId;
						}
						// A cover repeated within one event makes Dictionary.Add throw; the inner
						// loop reads NumQuantiles + 1 columns, q0 through q20.
						q.Quantiles.Add(cover, new Quantiles
						{
							Damage = new List<float>(NumQuantiles + 1)
						});
						for (int i = 0; i <= NumQuantiles; i++)
							q.Quantiles[cover].Damage.Add(Convert.ToSingle(reader["q" + i]));
					}
			}
			return ret;
		}

		internal static Quad LookupCellId(double latitude, double longitude)
		{
			// Callers must handle null and a CellIdId of 0, both of which RetrieveShakeHazard
			// treats as no hazard; the first call forces the grid load.
			return QuakeGrid.Value.Lookup(latitude, longitude);
		}

		/// <summary>
		/// Calculate the market ratio for the exposure when it has unknown age.
		/// </summary>
		private static float MarketPreRatioUnknownAge(UniExposure exp, string regionName, int regionId)
		{
			List<MarketRatio> marketRatios;
			// Only a missing postcode is tolerated, returning 1, which gives age 1 rows full
			// weight in MixedPrePostSelect; the other tables throw KeyNotFoundException for an
			// absent id.
			switch (regionName)
			{
				case "cell_id_id":
					marketRatios = CellMarket.Value[regionId];
					break;
				case "postcode":
					if (!PostcodeMarket.Value.ContainsKey(regionId))
						return 1f;
					marketRatios = PostcodeMarket.Value[regionId];
					break;
				case "cresta":
					marketRatios = CrestaMarket.Value[regionId];
					break;
				case "ica_zone":
					marketRatios = IcaZoneMarket.Value[regionId];
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
			var structureType = exp.Props.StructureType;
			// A structure type with no rows for this line of business, or with only zero ratios,
			// falls back to the type 0 rows.
			if (structureType != 0)
			{
				var heights = marketRatios.Where(r => r.Lob == exp.LobId && r.StrucutreType == structureType).ToList();
				if (!heights.Any() || heights.All(r => r.Ratio == 0))
					structureType = 0;
			}

			// SingleOrDefault throws if two rows match and yields Ratio 0 when none do. Example:
			// pre 0.3 and post 0.1 give 0.3 / 0.4 = 0.75, so age 1 quantiles get weight 0.75 and
			// age 0 quantiles 0.25.
			var pre = marketRatios.SingleOrDefault(r => r.Lob == exp.LobId && r.StrucutreType == structureType && r.IsPostCode == false).Ratio;
			var post = marketRatios.SingleOrDefault(r => r.Lob == exp.LobId && r.StrucutreType == structureType && r.IsPostCode).Ratio;

			return pre / (pre + post);
		}

		private static bool HasMarketStructureType(UniExposure exp, string regionName, int regionId)
		{
			const int marketRatio = 1;
			const int structureTypeZero = 0;
			List<MarketRatio> marketRatios;
			switch (regionName)
			{
				case "cell_id_id":
					marketRatios = CellMarket.Value[regionId];
					break;
				case "postcode":
					if (!PostcodeMarket.Value.ContainsKey(regionId))
						return false;
					marketRatios = PostcodeMarket.Value[regionId];
					break;
				case "cresta":
					marketRatios = CrestaMarket.Value[regionId];
					break;
				case "ica_zone":
					marketRatios = IcaZoneMarket.Value[regionId];
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

			// Only type 0 rows with a positive ratio count, which tests whether the market table
			// has usable data for the ages the query will need.
			var r = marketRatios.Where(q => q.Lob == exp.LobId && q.StrucutreType == structureTypeZero && q.Ratio > 0);

			// A mixed ratio needs both age rows, PrePostRatio 0 needs the age 0 (IsPostCode) row
			// and 1 needs the age 1 row; a missing postcode returns false.
			if (exp.Props.PrePostRatio != 0 && exp.Props.PrePostRatio != marketRatio)
				return r.Count() == 2;
			if (exp.Props.PrePostRatio == 0)
				return r.Count(q => q.IsPostCode) == 1;
			if (exp.Props.PrePostRatio == marketRatio)
				return r.Count(q => !q.IsPostCode) == 1;
			return false;
		}

		internal static void SetModelled(ConduitBase dbConn, DbTransaction trans, string exposureTableName, byte mask)
		{
			const string country = "au";
			// The bitwise OR sets the mask bits without clearing the others on every au row,
			// inside the caller's transaction; e.g. modelled 1 with mask 4 becomes 5.
			var sql = $"UPDATE {exposureTableName} SET modelled = modelled | {mask} where country_code = '{country}' ";
			using (var cmd = dbConn.GetCommand(trans, sql))
			{
				cmd.CommandTimeout = LongNonQueryTimeout;
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Group by when the pre/post ratio is neither 0 nor MarketRatio, i.e. when the select list
		/// sums a mixture of the age distributions.
		/// </summary>
		private static string GroupBy(UniExposure exp)
		{
			const int marketRatio = 1; 
			return exp.Props.PrePostRatio == 0 || exp.Props.PrePostRatio == marketRatio ? string.Empty : " group by cover, event_id ";
		}

		private static string TailConditions(UniExposure exp, string regionName, int regionId)
		{
			const int marketRatio = 1;
			var structureType = exp.Props.StructureType;
			// When the structure type is not positive but the age mix is known, the exposure's own
			// value is kept only if the market has matching type 0 rows; otherwise the default
			// type is queried.
			if (!StructureTypeKnown(exp) && PrePostRatioKnown(exp))
			{
				if (!HasMarketStructureType(exp, regionName, regionId))
					structureType = DefaultStructureType;
			}
			var where = " and structure_type = " + structureType;
			if (exp.Props.PrePostRatio == 0 || exp.Props.PrePostRatio == marketRatio)
				where += " and age = " + exp.Props.PrePostRatio;
			return where;
		}

		private static bool PrePostRatioKnown(UniExposure exp)
		{
			return exp.Props.PrePostRatio >= 0;
		}

		private static bool StructureTypeKnown(UniExposure exp)
		{
			return exp.Props.StructureType > 0;
		}

		private static string SelectList(UniExposure exp, string regionName, int regionId)
		{
			const int marketRatio = 1;
			// A null PrePostRatio never reaches the mixed branch below, because PrePostRatioKnown
			// is false for null and the method returns first.
			var preRatio = exp.Props.PrePostRatio ?? 0;
			// We only know the location, so we'll use market statistics to calculate the pre-1900 ratio
			if (!PrePostRatioKnown(exp))
				return MixedPrePostSelect((decimal)MarketPreRatioUnknownAge(exp, regionName, regionId));

			if (exp.Props.PrePostRatio != 0 && exp.Props.PrePostRatio != marketRatio)
				return MixedPrePostSelect(preRatio);

			return "cover, event_id, q0, q1, q2, q3, q4, q5, q6, q7, q8, q9, q10, q11, q12, q13, q14, q15, q16, q17, q18, q19, q20";
		}

		/// <summary>
		/// Generate a select list producing a new set of quantile columns that mixes the age 0 and
		/// age 1 distributions, weighting age 1 by preRatio and age 0 by (1 - preRatio).
		/// </summary>
		/// <param name="preRatio"></param>
		private static string MixedPrePostSelect(decimal preRatio)
		{
			var s = "event_id, cover ";
			for (int i = 0; i <= NumQuantiles; i++)
				s += ",sum(case when age = 0 then (1 - " + preRatio + ")*q" + i + " when age = 1 then " + preRatio + "*q" + i + " end) q" + i;
			return s;
		}

		private static readonly SQLiteConnection SqliteConnection = new SQLiteConnection($@"Data Source={Path.Combine(LocalStorage.LocalBasePath, "quakeaus/quakeaus6grid.s3db")}");
		private static readonly SQLiteConnection SqliteMarket = new SQLiteConnection($@"Data Source={Path.Combine(LocalStorage.LocalBasePath, "quakeaus/quakeaus6market_v2_5.s3db")}");
		/// <summary>
		/// Each Lazy loads its table on first access and keeps it for the process; with the default
		/// Lazy mode, a load that throws keeps rethrowing the same exception.
		/// </summary>
		private static readonly Lazy<QuadTree> QuakeGrid = new Lazy<QuadTree>(()=>LoadQuakeGrid(SqliteConnection));
		private static readonly Lazy<Dictionary<string, int>> QuakeGridIdId = new Lazy<Dictionary<string, int>>(() => LoadQuakeGridIdId(SqliteConnection));
		private static readonly Lazy<Dictionary<int, List<MarketRatio>>> CellMarket = new Lazy<Dictionary<int, List<MarketRatio>>>(() => LoadMarketRatios(SqliteMarket, "cell"));
		private static readonly Lazy<Dictionary<int, List<MarketRatio>>> PostcodeMarket = new Lazy<Dictionary<int, List<MarketRatio>>>(() => LoadMarketRatios(SqliteMarket, "postcode"));
		private static readonly Lazy<Dictionary<int, List<MarketRatio>>> CrestaMarket = new Lazy<Dictionary<int, List<MarketRatio>>>(() => LoadMarketRatios(SqliteMarket, "cresta"));
		private static readonly Lazy<Dictionary<int, List<MarketRatio>>> IcaZoneMarket = new Lazy<Dictionary<int, List<MarketRatio>>>(() => LoadMarketRatios(SqliteMarket, "ica_zone"));
		private readonly DamageBase<EventShakeHazard> _damage;
		private static readonly Lazy<bool> HaveLocalFiles = new Lazy<bool>(() => VerifyLocalStore(EnumPeril.Quake, "au"));

		private static readonly object SqliteLock = new object();
		/// <summary>
		/// Event year and lelr values come from quakeaus_info_50k through the QuakeAUS dependent
		/// conduit, loaded on the first lookup.
		/// </summary>
		private static readonly Lazy<Dictionary<int, int>> EventToYear = new Lazy<Dictionary<int, int>>(() =>  LoadEventProperty<int>(Countries.PerilsDependentDatabaseConduits[ModelDescriptor.QuakeAUS].GetConduit(), Countries.ModelDbName(EnumPeril.Quake, "au"), "quakeaus_info_50k", "year_num"));
		private static readonly Lazy<Dictionary<int, float>> EventToLelr = new Lazy<Dictionary<int, float>>(() => LoadEventProperty<float>(Countries.PerilsDependentDatabaseConduits[ModelDescriptor.QuakeAUS].GetConduit(), Countries.ModelDbName(EnumPeril.Quake, "au"), "quakeaus_info_50k", "lelr"));
		private const int DefaultStructureType = 34; // Masonry veneer
		/// <summary>
		/// Each distribution stores NumQuantiles + 1 values, q0 to q20, and the sampler
		/// interpolates between them.
		/// </summary>
		public const int NumQuantiles = 20;
	}

	internal struct MarketRatio
	{
		public EnumLineOfBusiness Lob;
		public bool IsPostCode;
		public int StrucutreType;
		public float Ratio;

		public bool Equals(MarketRatio other)
		{
			return Lob == other.Lob && IsPostCode.Equals(other.IsPostCode) && StrucutreType == other.StrucutreType && Ratio.Equals(other.Ratio);
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj))
				return false;
			return obj is MarketRatio && Equals((MarketRatio) obj);
		}

		public override int GetHashCode()
		{
			// unchecked lets the multiplications by 397 wrap on overflow instead of throwing; the
			// hash mixes the same four fields that Equals compares.
			unchecked
			{
				var hashCode = (int) Lob;
				hashCode = (hashCode*397) ^ IsPostCode.GetHashCode();
				hashCode = (hashCode*397) ^ StrucutreType;
				hashCode = (hashCode*397) ^ Ratio.GetHashCode();
				return hashCode;
			}
		}
	}
}
