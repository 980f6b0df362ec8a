/*
 * Computes Australian cyclone losses by mapping each exposure to one or more wind-grid region ids,
 * reading the wind values of every event that hit those regions, and passing each event to the
 * damage model. Lat/long and address exposures are found in a quad tree loaded from a local SQLite
 * grid. Postcode, Cresta and ICA zone exposures use cached fraction tables that spread one
 * location over several regions. Region ids go through MapCellIdToWindGridId before the event wind
 * table is queried, and the rows come back grouped by event as EventWindHazard objects. The
 * lookups are static and lazily loaded, while the thread-static random parameters are reset for
 * each exposure before its winds are fetched.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using Risk.Platform.DbAccess.Accessors;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.DbAccess.Calculators.Host;
using Risk.Platform.Logic;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using Risk.Platform.Data;

namespace Risk.Platform.DbAccess.Calculators
{
    /// <summary>
    /// Per-batch calculator whose only per-instance state is the damage model and the random
    /// function; all region, grid and event lookups are static and shared across instances.
    /// </summary>
    internal class CyclAusCalculator : UniLossCalculatorBase
    {

        /// <summary>
        /// Receives every EventWindHazard and writes losses; the constructor gives it the year and
        /// lelr event lookups.
        /// </summary>
        private readonly DamageBase<EventWindHazard> _damage;
        /// <summary>
        /// Assigned at the top of each exposure iteration and read by EventWindHazards in
        /// individual-risk mode, so it must be set before RetrieveWinds runs.
        /// </summary>
        [ThreadStatic] private static RandomFuncParams _rf; // each batch's own, as batches run in parallel
        private readonly LossModelRandomFunc _randomCcdFunc = new LossModelRandomFunc();
        /// <summary>
        /// Keyed by postcode, then line of business; the column pair names the table
        /// postcode_to_tcvrg, which is loaded on first use.
        /// </summary>
        static readonly Lazy<Dictionary<int, Dictionary<EnumLineOfBusiness, RegionChars>>> PostcodeVrgFractions = new Lazy<Dictionary<int, Dictionary<EnumLineOfBusiness, RegionChars>>>(() => LoadRegionFractions(Countries.SharedDatabaseConduit.GetConduit(), "postcode", "tcvrg"));
        static readonly Lazy<Dictionary<int, Dictionary<EnumLineOfBusiness, RegionChars>>> CrestaVrgFractions = new Lazy<Dictionary<int, Dictionary<EnumLineOfBusiness, RegionChars>>>(() => LoadRegionFractions(Countries.SharedDatabaseConduit.GetConduit(), "cresta", "tcvrg"));
        static readonly Lazy<Dictionary<int, Dictionary<EnumLineOfBusiness, RegionChars>>> IcaZoneVrgFractions = new Lazy<Dictionary<int, Dictionary<EnumLineOfBusiness, RegionChars>>>(() => LoadRegionFractions(Countries.SharedDatabaseConduit.GetConduit(), "ica_zone", "tcvrg"));

        /// <summary>
        /// Evaluated once per process; InitCalculation returns this value, so the first call waits
        /// for local-file verification.
        /// </summary>
        static readonly Lazy<bool> HaveLocalFiles = new Lazy<bool>(() => VerifyLocalStore(EnumPeril.Cyclone, "au"));

        /// <summary>
        /// Used as the event id in the random parameters, since one draw is made per exposure
        /// rather than per event.
        /// </summary>
        private const int DummyEventId = 999999999;

        /// <summary>
        /// LoadWindGrid opens this connection and closes it after a successful load.
        /// </summary>
        static readonly SQLiteConnection SqliteConnection = new SQLiteConnection("Data Source=" +  Path.Combine(LocalStorage.LocalBasePath, "cyclaus/cyclaus3grid.s3db"));
        /// <summary>
        /// Loading the tree also fills WindGridIdId, so that map stays empty until this value is
        /// first read.
        /// </summary>
        private static readonly Lazy<QuadTree> WindGrid = new Lazy<QuadTree>(() => LoadWindGrid(SqliteConnection));
        private static readonly Dictionary<int, int> CellToWindGridIdLookup = CyclAusCellToWindGridId.Value;
        /// <summary>
        /// Maps a grid cell id string to its vrg id; only LoadWindGrid adds entries.
        /// </summary>
        private static readonly Dictionary<string,int> WindGridIdId = new Dictionary<string, int>();
        /// <summary>
        /// Event id to year_num from the cyclaus_info_50k table of the cyclone model database.
        /// </summary>
        private static readonly Lazy<Dictionary<int, int>> EventToYear = new Lazy<Dictionary<int, int>>(() => LoadEventProperty<int>(Countries.PerilsDependentDatabaseConduits[ModelDescriptor.CyclAUS].GetConduit(), Countries.ModelDbName(EnumPeril.Cyclone, "au"), "cyclaus_info_50k", "year_num"));
        /// <summary>
        /// Event id to the lelr column of the same table.
        /// </summary>
        private static readonly Lazy<Dictionary<int, float>> EventToLelr = new Lazy<Dictionary<int, float>>(() => LoadEventProperty<float>(Countries.PerilsDependentDatabaseConduits[ModelDescriptor.CyclAUS].GetConduit(), Countries.ModelDbName(EnumPeril.Cyclone, "au"), "cyclaus_info_50k", "lelr"));

        
        public CyclAusCalculator(ConduitService conduitService, IExposureLoader loader, LossCalculationSpec spec, DamageBase<EventWindHazard> damage) : base(conduitService, loader, spec)
        {
            _damage = damage;
            _damage.YearNumLookup = YearLookup;
            _damage.LelrLookup = LelrLookup;
            // Version text combines the model name with the event-set descriptor id.
            ModelVersionInfo = "Example Hazard Labs " + ModelName + " v3.2 (" + EventSetParams.DescriptorId + ")";
        }

        /// <summary>
        /// Returns false with InitErrorMessage set when the supplemental database is missing.
        /// Otherwise it sets Status first, because reading HaveLocalFiles may run the slow
        /// first-time setup.
        /// </summary>
        protected override bool InitCalculation()
        {
            if (!Countries.HasSupplementalDb(EnumPeril.Cyclone, "au"))
            {
                InitErrorMessage = "CyclAUS supplemental database not found. Check the connections window.";
                return false;
            }

            Status = "First run setup of local files. This may take a few minutes.";
            return HaveLocalFiles.Value;
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for an event missing from the info
        /// table.
        /// </summary>
        private static int YearLookup(int eventId)
        {
            return EventToYear.Value[eventId];
        }

        private static float LelrLookup(int eventId)
        {
            return EventToLelr.Value[eventId];
        }


        /// <summary>
        /// Handles one exposure at a time: reset random parameters, fetch its event winds, sample
        /// each event into the buffer. An exposure with no events only increments
        /// TotalRowsWithNoEvent. The finally block closes the connection even when sampling throws.
        /// </summary>
        protected override void CalculateLosses(IEnumerable<UniExposure> exposures, UniLossBuffer losses)
        {
            var dbConnection = this.Conduit.GetConduit();
            try
            {
                foreach (var exposure in exposures)
                {
                    // Built before RetrieveWinds because individual-risk mode draws its region
                    // choice from these parameters.
                    _rf = new RandomFuncParams(exposure.LocId, EnumCover.Building, exposure.LobId, DummyEventId,
                        EnumPeril.Cyclone, "au", Parameters.Seed, 1);

                    IList<EventWindHazard> windVals = RetrieveWinds(dbConnection, exposure);
                    if (windVals.Count() == 0)
                    {
                        Interlocked.Increment(ref TotalRowsWithNoEvent);
                    }
                    foreach (var windValue in windVals)
                    {
                        _damage.Sample(windValue, exposure, losses, Parameters);
                    }
                }
            }
            finally
            {
                dbConnection.Close();
            }
        }

        /// <summary>
        /// Same path as CalculateLosses, but losses go to host location lists. A location counts as
        /// processed if any event's SampleForHost returned true; otherwise it counts as skipped.
        /// </summary>
        protected override void CalculateLossesForHost(IEnumerable<UniExposure> exposures,
            List<Host.LocationLosses> losses)
        {
            var dbConnection = this.Conduit.GetConduit();
            try
            {
                foreach (var exposure in exposures)
                {
                    _rf = new RandomFuncParams(exposure.LocId, EnumCover.Building, exposure.LobId, DummyEventId,
                        EnumPeril.Cyclone, "au", Parameters.Seed, 1);

                    IList<EventWindHazard> windVals = RetrieveWinds(dbConnection, exposure);
                    if (windVals.Count() == 0)
                    {
                        Interlocked.Increment(ref TotalRowsWithNoEvent);
                    }
                    var hostLossIndicator = false;
                    foreach (var windValue in windVals)
                    {
                        // SampleForHost is placed before the || so that every event is sampled;
                        // with the operands swapped, short-circuiting would skip sampling once a
                        // loss was found.
                        hostLossIndicator = _damage.SampleForHost(windValue, exposure, losses, Parameters) || hostLossIndicator;
                    }
                    if (hostLossIndicator)
                        Interlocked.Increment(ref HostCalculatorBase.CalcProgress[ModelDescriptor.CyclAUS].ProcessedLocations);
                    else
                        Interlocked.Increment(ref HostCalculatorBase.CalcProgress[ModelDescriptor.CyclAUS].SkippedLocations);
                }
            }
            finally
            {
                dbConnection.Close();
            }
        }

        /// <summary>
        /// Chooses the region lookup by the exposure's best resolution; an unknown resolution, or a
        /// point outside the grid, gives an empty list.
        /// </summary>
        private IList<EventWindHazard> RetrieveWinds(ConduitBase conn, UniExposure exposure)
        {

            var ret = new List<EventWindHazard>();

            switch (exposure.BestRes)
            {
                case EnumResolution.LatLong:
                case EnumResolution.Address:
                    // Reading WindGrid.Value here also populates WindGridIdId, which the next
                    // check relies on; a null Latitude or Longitude throws
                    // InvalidOperationException.
                    var quad = WindGrid.Value.Lookup((double)exposure.Latitude.Value,
                        (double)exposure.Longitude.Value);
                    if (quad == null)
                        return ret;
                    if (!WindGridIdId.ContainsKey(quad.CellId))
                        return ret;
                    // Point lookups give a single region, so the single-id query is used with full
                    // weight.
                    int mappedRegionId = MapCellIdToWindGridId(WindGridIdId[quad.CellId]);
                    return EventWindHazards(conn, mappedRegionId);
                case EnumResolution.Postcode:
                    return PostcodeHazards(conn, exposure, ret);
                case EnumResolution.Cresta:
                    return CrestaHazards(conn, exposure, ret);
                case EnumResolution.IcaZone:
                    return IcaZoneHazards(conn, exposure, ret);
                default:
                    return ret;
            }
        }

        /// <summary>
        /// Ids above 9000000 whose offset is in the lookup are translated, other ids above 2000000
        /// lose that offset, and smaller ids pass through. Examples: 9000123 with 123 mapped to 77
        /// gives 77; 9000123 without a mapping gives 7000123; 2000456 gives 456; 1500 stays 1500.
        /// </summary>
        internal static int MapCellIdToWindGridId(int locGridId)
        {
            if (locGridId > 9000000 && CellToWindGridIdLookup.ContainsKey(locGridId - 9000000))
                return CellToWindGridIdLookup[locGridId - 9000000];
            return locGridId > 2000000 ? locGridId - 2000000 : locGridId;
        }

        /// <summary>
        /// Keyed by ZoneId; a missing zone or line of business gives an empty list, with no
        /// fallback to All as for postcodes.
        /// </summary>
        private IList<EventWindHazard> CrestaHazards(ConduitBase conn, UniExposure exposure, List<EventWindHazard> ret)
        {
            if (!CrestaVrgFractions.Value.ContainsKey(exposure.ZoneId.Value) || !CrestaVrgFractions.Value[exposure.ZoneId.Value].ContainsKey(exposure.LobId))
                return ret;
            var regFracs = CrestaVrgFractions.Value[exposure.ZoneId.Value][exposure.LobId];
            return EventWindHazards(conn, regFracs, ret);
        }

        /// <summary>
        /// Keyed by LrgId, with the same empty result when the zone or line of business is absent.
        /// </summary>
        private IList<EventWindHazard> IcaZoneHazards(ConduitBase conn, UniExposure exposure, List<EventWindHazard> ret)
        {
            if (!IcaZoneVrgFractions.Value.ContainsKey(exposure.LrgId.Value) || !IcaZoneVrgFractions.Value[exposure.LrgId.Value].ContainsKey(exposure.LobId))
                return ret;
            var regFracs = IcaZoneVrgFractions.Value[exposure.LrgId.Value][exposure.LobId];
            return EventWindHazards(conn, regFracs, ret);
        }
        private IList<EventWindHazard> PostcodeHazards(ConduitBase conn, UniExposure exposure, List<EventWindHazard> ret)
        {
            // AusGeoPostcode turns MedId into a postcode; 0 marks an unknown one, which is logged
            // with the source file line.
            int pc = AusGeoPostcode(exposure.MedId.Value);
            if (pc == 0)
            {
                Logger.Error("Trying to use an unknown postcode in CyclAUS: " + exposure.MedId.Value + " Origin file line: " + exposure.OriginFileLine);
                return ret;
            }

            if (!PostcodeVrgFractions.Value.ContainsKey(pc))
                return ret;

            // Falls back to the All line of business; if neither entry exists, the indexer throws
            // KeyNotFoundException.
            var regFracs = PostcodeVrgFractions.Value[pc].ContainsKey(exposure.LobId) ? PostcodeVrgFractions.Value[pc][exposure.LobId] : PostcodeVrgFractions.Value[pc][EnumLineOfBusiness.All];
            return EventWindHazards(conn, regFracs, ret);
        }

        /// <summary>
        /// In individual-risk mode, one region is picked by comparing a uniform draw with the
        /// cumulative Chance values. For fractions 0.3, 0.5 and 0.2, the chances are 0.3, 0.8 and
        /// 1.0, so a draw of 0.55 picks the second region. A draw at or above the last chance picks
        /// nothing and gives an empty list.
        /// </summary>
        private IList<EventWindHazard> EventWindHazards(ConduitBase conn, RegionChars regFracs, List<EventWindHazard> ret)
        {
            if (Parameters.IndividualRiskMode)
            {
                var sample = _randomCcdFunc.RandomDouble(_rf).v0;
                var chosenOne = regFracs.Fracs.FirstOrDefault(c => c.Chance > sample);
                if (chosenOne == null)
                    return ret;
                chosenOne.RegionId = MapCellIdToWindGridId(chosenOne.RegionId);
                return EventWindHazards(conn, chosenOne.RegionId);
            }

            // Otherwise every region is queried in one statement; this lazy sequence is enumerated
            // both by Any and by string.Join.
            var regionIds = regFracs.Fracs.Select(c => MapCellIdToWindGridId(c.RegionId));
            if (!regionIds.Any())
                return ret;

            var sql = "select event_id, vrg_id, open_max, local_max from ";
            sql += Countries.ModelDbName(EnumPeril.Cyclone, "au") + "cyclaus_cell_id_50k where vrg_id in (";
            sql += string.Join(",", regionIds);
            // Ordering by event_id keeps each event's rows together, which EventWindHazardsMulti
            // needs for grouping.
            sql += ") order by event_id, vrg_id";
            return EventWindHazardsMulti(conn, sql, regFracs);
        }

        private static IList<EventWindHazard> EventWindHazards(ConduitBase conn, int vrgId)
        {
            var sql = "select event_id, vrg_id, open_max, local_max from ";
            sql += Countries.ModelDbName(EnumPeril.Cyclone, "au") + "cyclaus_cell_id_50k where vrg_id = " + vrgId + " order by event_id, vrg_id";
            return EventWindHazardsSingle(conn, sql, vrgId);
        }


        /// <summary>
        /// Starts a new EventWindHazard whenever event_id changes and appends each row's wind to
        /// the last one. This only groups correctly because rows arrive sorted by event. Every
        /// event shares the FracDict instance of regFracs.
        /// </summary>
        private static List<EventWindHazard> EventWindHazardsMulti(ConduitBase conn, string sql, RegionChars regFracs)
        {
            var ret = new List<EventWindHazard>();
            int lastEventId = -1;
            using (var cmd = conn.GetCommand(sql))
            using (var results = cmd.ExecuteReader())
            {
                while (results.Read())
                {
                    var evtId = Convert.ToInt32(results["event_id"]);
                    if (lastEventId != evtId)
                    {
                        ret.Add(new EventWindHazard { EventId = evtId, Fracs = regFracs.FracDict, Winds = new List<WindPoint>() });
                        lastEventId = evtId;
                    }
                    var wind = new WindPoint { RegionId = Convert.ToInt32(results["vrg_id"]), OpenMax = Convert.ToDecimal(results["open_max"]), LocalMax = Convert.ToDecimal(results["local_max"]) };
                    ret.Last().Winds.Add(wind);
                }
            }
            return ret;
        }

        /// <summary>
        /// One row per event, since only one region is queried; each event gets weight 1.0 for that
        /// region.
        /// </summary>
        private static List<EventWindHazard> EventWindHazardsSingle(ConduitBase conn, string sql, int vrgId)
        {
            var ret = new List<EventWindHazard>();
            using (var cmd = conn.GetCommand(sql))
            using (var results = cmd.ExecuteReader())
            {
                while (results.Read())
                {
                    var evt = new EventWindHazard
                    {
                        EventId = Convert.ToInt32(results["event_id"]),
                        Fracs = new Dictionary<int, double> { { vrgId, 1.0 } },
                        Winds = new List<WindPoint> { new WindPoint { RegionId = vrgId, OpenMax = Convert.ToDecimal(results["open_max"]), LocalMax = Convert.ToDecimal(results["local_max"]) } }
                    };
                    ret.Add(evt);
                }
            }
            return ret;
        }

        internal static QuadTree LoadWindGrid(SQLiteConnection dbConnection)
        {
            // 256 by 256 root grid with a fixed origin and cell size.
            var grid = new QuadTree(256, 256, -53.641514892, 105.8665686832, 0.1066666624);

            dbConnection.Open();
            using (var wgCmd = new SQLiteCommand("select * from grid", dbConnection))
            using (var wgCmdResult = wgCmd.ExecuteReader())
            {
                while (wgCmdResult.Read())
                {
                    var cellid = Convert.ToString(wgCmdResult["cellid"]);
                    var latitude = Convert.ToDouble(wgCmdResult["latitude"]);
                    var longitude = Convert.ToDouble(wgCmdResult["longitude"]);
                    var vrgId = Convert.ToInt32(wgCmdResult["vrg_id"]);
                    // Dictionary.Add throws on a repeated cellid, so each cell must appear once in
                    // the grid table.
                    WindGridIdId.Add(cellid, vrgId);
                    // Cell depth comes from the id length beyond 14 characters, two characters per
                    // level, and each level halves the size. A 14-character id gives depth 0 and
                    // size 0.2133333248; a 16-character id gives depth 1 and size 0.1066666624.
                    var depth = (cellid.Length - 14) / 2;
                    var size = 0.2133333248 / (1 << depth);
                    grid.Load(cellid, latitude, longitude, size);
                }
            }
            // If the loaded tree fails its own consistency test, DataException is thrown instead
            // of returning a partial grid.
            if (!grid.PostLoadTest())
            {
                throw new DataException("Error loading CyclAus grid");
            }
            dbConnection.Close();
            return grid;
        }

        /// <summary>
        /// Builds the map from the grid9M_to_wind_vrg_mapping table. Add throws if a CellID_Actual
        /// value repeats.
        /// </summary>
        internal static Dictionary<int, int> LoadCellIDLookup(ConduitBase conn)
        {
            var ret = new Dictionary<int, int>();
            const string sql = "select * from grid9M_to_wind_vrg_mapping";
            conn.Open(false);
            using (var cmd = conn.GetCommand(sql))
            using (var results = cmd.ExecuteReader())
            {
                while (results.Read())
                {
                    ret.Add(Convert.ToInt32(results["CellID_Actual"]), Convert.ToInt32(results["grid_id"]));
                }
            }
            conn.Close();
            return ret;
        }

        /// <summary>
        /// The bitwise OR sets the mask bits and keeps the others: modelled 1 with mask 4 becomes
        /// 5. It runs inside the caller's transaction with the long non-query timeout.
        /// </summary>
        public static void SetModelled(ConduitBase dbConn, DbTransaction trans, string exposureTableName, byte mask)
        {
            var sql = "UPDATE " + exposureTableName + " SET modelled = modelled | " + mask + " where country_code = 'au' ";
            using (var cmd = dbConn.GetCommand(trans, sql))
            {
                cmd.CommandTimeout = LongNonQueryTimeout;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Builds region, line-of-business and fraction lists from the colName_to_destCol table.
        /// Each fraction keeps a running Chance total, for individual-risk sampling.
        /// </summary>
        internal static Dictionary<int, Dictionary<EnumLineOfBusiness, RegionChars>> LoadRegionFractions(ConduitBase conduitBase, string colName, string destCol)
        {
            var ret = new Dictionary<int, Dictionary<EnumLineOfBusiness, RegionChars>>();
            string sql = "SELECT " + colName + ",lob_id," + destCol + ",frac FROM " + conduitBase.MakeMultipartIdentifier(Countries.ModelDb["au"], colName + "_to_" + destCol);
            sql += " d order by " + colName + ", lob_id, " + destCol;

            double tot = 0.0;
            using (var cmd = conduitBase.GetCommand(sql))
            using (var results = cmd.ExecuteReader())
            {
                while (results.Read())
                {
                    var cy = Convert.ToInt32(results[colName]);
                    if (!ret.ContainsKey(cy))
                        ret.Add(cy, new Dictionary<EnumLineOfBusiness, RegionChars>());
                    var lob = (EnumLineOfBusiness)(Convert.ToByte(results["lob_id"]));
                    if (!ret[cy].ContainsKey(lob))
                    {
                        // The running total restarts for each new line-of-business group. This
                        // depends on the ORDER BY keeping each region and line-of-business pair
                        // contiguous.
                        tot = 0.0;
                        ret[cy].Add(lob, new RegionChars { Fracs = new List<RegionFraction>() });
                    }
                    var vrg_id = Convert.ToInt32(results[destCol]);
                    var frac = Convert.ToDouble(results["frac"]);
                    tot += frac;
                    ret[cy][lob].Fracs.Add(new RegionFraction { RegionId = vrg_id, Frac = frac, Chance = tot });
                }
            }
            foreach (var rfp in ret.SelectMany(kp => kp.Value))
            {
                // Fractions whose ids map to the same wind-grid id are summed, so 2000456 at 0.2
                // and 456 at 0.1 become one entry, 456 with 0.3.
                rfp.Value.FracDict = rfp.Value.Fracs.Select(r => new { vrg = MapCellIdToWindGridId(r.RegionId), frac = r.Frac }).GroupBy(r => r.vrg, r => r.frac, (key, g) => new { vrg = key, frac = g.Sum() }).ToDictionary(m => m.vrg, m => m.frac);
            }

            return ret;
        }
    }

    /// <summary>
    /// Fracs keeps the table rows in order with cumulative chances for sampling; FracDict holds the
    /// weights by mapped wind-grid id.
    /// </summary>
    internal class RegionChars
    {
        public List<RegionFraction> Fracs;
        public Dictionary<int, double> FracDict;
    }

    internal class RegionFraction
    {
        public int RegionId;
        public double Frac;
        /// <summary>
        /// Running sum of Frac through this entry within its line-of-business group, so the last
        /// entry holds the group total.
        /// </summary>
        public double Chance;
    }

}
