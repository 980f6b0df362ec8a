/*
 * Computes Australian bushfire losses for each exposure. Each located exposure is mapped to a
 * quad-tree grid cell and given tree, grass, building, aspect, slope and elevation features from
 * per-cell tables. It is then matched against fire footprints around its 0.01-degree raster cell,
 * and each matching event goes with the features to the damage sampler. The grid and predictor
 * tables load once per process through Lazy fields on first use, and every instance shares them.
 * Features must be built in a fixed order, because the aspect and slope step reads the tree
 * distance values added before it. An exposure flagged NoLoss skips the fire query altogether.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using Risk.Platform.Data;
using Risk.Platform.DbAccess.Accessors;
using Risk.Platform.DbAccess.Calculators.Host;
using Risk.Platform.DbAccess.Calculators.ML;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Calculators
{
    // ReSharper disable once InconsistentNaming
    internal class FireAus3Calculator : UniLossCalculatorBase
    {
        /// <summary>
        /// Evaluated once; InitCalculation returns the cached result, so only the first run pays
        /// for the local store check.
        /// </summary>
        private static readonly Lazy<bool> HaveLocalFiles = new Lazy<bool>(() => VerifyLocalStore(EnumPeril.Bushfire, "au"));

        /// <summary>
        /// Maps event id to year number; YearLookup indexes it and throws KeyNotFoundException for
        /// an id it lacks.
        /// </summary>
        private static readonly Lazy<Dictionary<int, int>> EventToYear = new Lazy<Dictionary<int, int>>(
            () =>
                LoadEventProperty<int>(Countries.PerilsDependentDatabaseConduits[ModelDescriptor.FireAUS].GetConduit(),
                    Countries.ModelDbName(EnumPeril.Bushfire, "au"), "fireaus_info_50k", "year_num")
        );

        /// <summary>
        /// Same source table as EventToYear but its lelr column, read by LelrLookup with the same
        /// missing-key behaviour.
        /// </summary>
        private static readonly Lazy<Dictionary<int, float>> EventToLelr = new Lazy<Dictionary<int, float>>(
            () =>
                LoadEventProperty<float>(Countries.PerilsDependentDatabaseConduits[ModelDescriptor.FireAUS].GetConduit(),
                    Countries.ModelDbName(EnumPeril.Bushfire, "au"), "fireaus_info_50k", "lelr")
        );

        /// <summary>
        /// Cell index built by LoadFeatureGrid; every feature lookup, including the tree-side cell
        /// search in AddAspectAndSlope, goes through it.
        /// </summary>
        private static readonly Lazy<QuadTree> LocationFeatureGrid = new Lazy<QuadTree>(() => LoadFeatureGrid(Countries.PerilsDependentDatabaseConduits[ModelDescriptor.FireAUS].GetConduit()));

        /// <summary>
        /// Per-cell arrays for 5 by 5 sub-cells, indexed by the subId that AddDistanceToTree
        /// computes.
        /// </summary>
        private static readonly Lazy<Dictionary<int, TreeDistanceData>> PredictorsDistToBush = new Lazy<Dictionary<int, TreeDistanceData>>(() => LoadPredictorsDistToBush(Countries.PerilsDependentDatabaseConduits[ModelDescriptor.FireAUS].GetConduit()));

        private static readonly Lazy<Dictionary<int, float>> PredictorsBuildingDensity = new Lazy<Dictionary<int, float>>(() => LoadPredictorsBuildingDensity(Countries.PerilsDependentDatabaseConduits[ModelDescriptor.FireAUS].GetConduit()));

        private static readonly Lazy<Dictionary<int, AspectSlopeData>> PredictorsAspectSlope = new Lazy<Dictionary<int, AspectSlopeData>>(() => LoadPredictorsAspectSlope(Countries.PerilsDependentDatabaseConduits[ModelDescriptor.FireAUS].GetConduit()));

        private static readonly Lazy<Dictionary<int, OtherData>> PredictorsOther = new Lazy<Dictionary<int, OtherData>>(() => LoadPredictorsOther(Countries.PerilsDependentDatabaseConduits[ModelDescriptor.FireAUS].GetConduit()));

        /// <summary>
        /// Gets the year and lelr lookups in the constructor and is called once per event and
        /// exposure in CalculateLosses.
        /// </summary>
        private readonly DamageBase<EventFireHazard> _damage;

        /// <summary>
        /// Starts fresh arrays whenever vrg_id differs from the previous row, so it relies on the
        /// reader returning each cell's rows together; a cell whose rows came split would keep only
        /// its last run. sub_id must lie in 0..24 to fit the 25 slots.
        /// </summary>
        public static Dictionary<int, TreeDistanceData> LoadPredictorsDistToBush(ConduitBase conn)
        {
            var ret = new Dictionary<int, TreeDistanceData>();
            var SQL = "SELECT * FROM " + conn.MakeMultipartIdentifier(Countries.ModelDbName(EnumPeril.Bushfire, "au"), "predictors_dist_to_bush");

            int previous_cell_id = 0;
            using (DbCommand cmd = conn.GetCommand(SQL))
            using (DbDataReader dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    int cell_id = Convert.ToInt32(dr["vrg_id"]);
                    if (previous_cell_id != cell_id)
                    {
                        ret[cell_id] = new TreeDistanceData { tree_dist = new float[25], tree_dir = new int[25], within_20m_grass = new int[25] };
                    }
                    int sub_id = Convert.ToInt32(dr["sub_id"]);
                    ret[cell_id].tree_dist[sub_id] = Convert.ToSingle(dr["tree_dist"]);
                    ret[cell_id].tree_dir[sub_id] = Convert.ToInt32(dr["tree_dir"]);
                    ret[cell_id].within_20m_grass[sub_id] = Convert.ToInt32(dr["within_20m_grass"]);
                    previous_cell_id = cell_id;
                }
            }
            return ret;
        }

        /// <summary>
        /// A vrg_id that appears twice keeps its last row's bldg_dist, because the indexer
        /// overwrites.
        /// </summary>
        public static Dictionary<int, float> LoadPredictorsBuildingDensity(ConduitBase conn)
        {
            var ret = new Dictionary<int, float>();

            var SQL = "SELECT * FROM " + conn.MakeMultipartIdentifier(Countries.ModelDbName(EnumPeril.Bushfire, "au"), "predictors_bldg_density");
            using (DbCommand cmd = conn.GetCommand(SQL))
            using (DbDataReader dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    int cell_id = Convert.ToInt32(dr["vrg_id"]);
                    ret[cell_id] = Convert.ToSingle(dr["bldg_dist"]);
                }
            }
            return ret;
        }

        /// <summary>
        /// One OtherData per vrg_id, with later duplicate rows replacing earlier ones; slope is
        /// read as a whole number into a float field.
        /// </summary>
        public static Dictionary<int, OtherData> LoadPredictorsOther(ConduitBase conn)
        {
            var ret = new Dictionary<int, OtherData> ();

            var SQL = (
                "SELECT * FROM " + conn.MakeMultipartIdentifier(Countries.ModelDbName(EnumPeril.Bushfire, "au"), "predictors_others")
            );
            using (DbCommand cmd = conn.GetCommand(SQL))
            using (DbDataReader dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    int cell_id = Convert.ToInt32(dr["vrg_id"]);
                    ret[cell_id] = new OtherData
                    {
                        area_tree_100m = Convert.ToInt32(dr["area_tree_100m"]),
                        area_tree_1km = Convert.ToInt32(dr["area_tree_1km"]),
                        area_grass_100m = Convert.ToInt32(dr["area_grass_100m"]),
                        area_grass_1km = Convert.ToInt32(dr["area_grass_1km"]),
                        half_aspect = Convert.ToInt32(dr["half_aspect"]),
                        slope = Convert.ToInt32(dr["slope"]),
                        dem_tpi = Convert.ToSingle(dr["dem_tpi"]),
                        dem_sv = Convert.ToSingle(dr["dem_sv"]),
                        dem_std = Convert.ToSingle(dr["dem_std"]),
                    };
                }
            }
            return ret;
        }

        /// <summary>
        /// Parallel arrays of 25 entries, one per sub-cell, filled by LoadPredictorsDistToBush.
        /// </summary>
        public struct TreeDistanceData
        {
            public float[] tree_dist;
            public int[] tree_dir;
            public int[] within_20m_grass;
        }

        public struct OtherData
        {
            public int area_tree_100m;
            public int area_tree_1km;
            public int area_grass_100m;
            public int area_grass_1km;
            public int half_aspect;
            public float slope;
            public float dem_tpi;
            public float dem_sv;
            public float dem_std;
        }

        /// <summary>
        /// max_sub_id records the array bound; half_aspect is indexed by sub_id but slope by
        /// max_sub_id minus sub_id, so the two arrays run in opposite orders.
        /// </summary>
        public struct AspectSlopeData
        {
            public int max_sub_id;
            public int[] half_aspect;
            public float[] slope;
        }

        /// <summary>
        /// The descending sub_id order makes each cell's first row carry its largest sub_id, which
        /// sizes both arrays. With max 3, sub_id 3 goes to half_aspect[3] and slope[0], and sub_id
        /// 0 goes to half_aspect[0] and slope[3]. A NULL half_aspect becomes -1 and a NULL
        /// full_slope becomes 0.
        /// </summary>
        public static Dictionary<int, AspectSlopeData> LoadPredictorsAspectSlope(ConduitBase conn)
        {
            var ret = new Dictionary<int, AspectSlopeData>();

            string SQL = "SELECT * FROM "
                + conn.MakeMultipartIdentifier(Countries.ModelDbName(EnumPeril.Bushfire, "au"), "predictors_aspect_slope")
                + " ORDER BY vrg_id, sub_id desc";

            int previous_cell_id = 0;
            using (DbCommand cmd = conn.GetCommand(SQL))
            using (DbDataReader dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    int cell_id = Convert.ToInt32(dr["vrg_id"]);
                    int sub_id = Convert.ToInt32(dr["sub_id"]);
                    if (previous_cell_id != cell_id)
                    {
                        ret[cell_id] = new AspectSlopeData { max_sub_id = sub_id, half_aspect = new int[sub_id + 1], slope = new float[sub_id + 1] };
                    }
                    ret[cell_id].half_aspect[sub_id] = Convert.ToInt32(dr["half_aspect"] == DBNull.Value ? -1 : dr["half_aspect"]);
                    ret[cell_id].slope[ret[cell_id].max_sub_id - sub_id] = Convert.ToSingle(dr["full_slope"] == DBNull.Value ? 0 : dr["full_slope"]);
                    previous_cell_id = cell_id;
                }
            }
            return ret;
        }

        /// <summary>
        /// Reference point, longitude first, for the 0.01-degree footprint raster index used in
        /// RetreiveFires.
        /// </summary>
        private readonly double[] _footprintRasterOrigin = new[] { 112.915, -9.975 };
        /// <summary>
        /// Wires the year and lelr lookups into the damage model before any sampling, so it can
        /// resolve event ids while sampling.
        /// </summary>
        public FireAus3Calculator(ConduitService conduitService, IExposureLoader loader, LossCalculationSpec spec, DamageBase<EventFireHazard> damage)
            : base(conduitService, loader, spec)
        {
            _damage = damage;
            _damage.YearNumLookup = YearLookup;
            _damage.LelrLookup = LelrLookup;
            ModelVersionInfo = $"Contoso Hazard {ModelName} v3.0 ({EventSetParams.DescriptorId})";
        }

        private float LelrLookup(int eventId)
        {
            return EventToLelr.Value[eventId];
        }

        private static int YearLookup(int eventId)
        {
            return EventToYear.Value[eventId];
        }

        /// <summary>
        /// Status is set before HaveLocalFiles is read, because the first read may run the slow
        /// local store check.
        /// </summary>
        protected override bool InitCalculation()
        {
            Status = "First run setup of local files. This may take a few minutes.";
            return HaveLocalFiles.Value;
        }

        /// <summary>
        /// An exposure's feature set is shared by all of its events, so within_ba is rewritten just
        /// before each Sample call and the sampler must read it then. NoLoss exposures skip the
        /// fire query and add nothing to losses. The connection is closed in finally, even if a
        /// lookup throws.
        /// </summary>
        protected override void CalculateLosses(
            IEnumerable<UniExposure> exposures, 
            UniLossBuffer losses)
        {
            ConduitBase conn = Conduit.GetConduit();
            try
            {
                foreach (var exposure in exposures)
                {
                    exposure.Features = RetreiveFeature(exposure);
                    if (((BushfireFeatureSet)exposure.Features).NoLoss)
                        continue;
                    var events = RetrieveFires(conn, exposure);
                    // Interlocked keeps the shared counter of exposures with no matching fire
                    // correct if several threads run this.
                    if (events.Count() == 0)
                        Interlocked.Increment(ref TotalRowsWithNoEvent);
                    foreach (var @event in events)
                    {
                        var features = (BushfireFeatureSet)exposure.Features;
                        features.CategoricalFeatures["within_ba"] = @event.ExposureInBurnArea ? 1 : 0;
                        exposure.Features = features;
                        _damage.Sample(@event, exposure, losses, Parameters);
                    }
                }
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Only Address and LatLong exposures are matched, by their coordinates. The other listed
        /// resolutions throw NotImplementedException, and unlisted ones throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private IEnumerable<EventFireHazard> RetrieveFires(ConduitBase conn, UniExposure exposure)
        {
            switch (exposure.BestRes)
            {
                case EnumResolution.Address:
                case EnumResolution.LatLong:
                    return RetreiveFires(conn, (double)exposure.Latitude, (double)exposure.Longitude, exposure.State);
                case EnumResolution.Postcode:
                    throw new NotImplementedException();
                case EnumResolution.Cresta:
                    throw new NotImplementedException();
                case EnumResolution.IcaZone:
                    throw new NotImplementedException();
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Fetches every footprint row in the 3 by 3 block of raster cells around the exposure and
        /// flags rows in its own cell as burnt; for index (10, 5) that block is x 9 to 11 and y 4
        /// to 6. Burnt rows come first and only the first row per event_id is kept, so an event
        /// counts as in the burn area whenever any of its rows hits the exposure's cell.
        /// </summary>
        public IEnumerable<EventFireHazard> RetreiveFires(
            ConduitBase conn, 
            double latitude, 
            double longitude, 
            string state)
        {
            var hazards = new List<EventFireHazard>();

            var index = LatLonToIndex(_footprintRasterOrigin, new[] { longitude, latitude }, 0.01);

            var SQL = (
                    "SELECT DISTINCT event_id, b.*, "
                    + "CASE WHEN x = " + index[0] + " AND y = " + index[1] + " THEN 1 ELSE 0 END burnt  "
                    + "FROM " + conn.MakeMultipartIdentifier(Countries.ModelDbName(EnumPeril.Bushfire, "au"), "footprint_absolute")
                    + " a  "
                    + "JOIN " + conn.MakeMultipartIdentifier(Countries.ModelDbName(EnumPeril.Bushfire, "au"), "footprint_metadata")
                    + " b ON a.year_num = b.year_num AND a.fire_id = b.fire_id  "
                    + "JOIN " + conn.MakeMultipartIdentifier(Countries.ModelDbName(EnumPeril.Bushfire, "au"), "fireaus_event_info")
                    + " c ON a.year_num = c.year_num AND a.fire_id = c.fire_id  "
                    + "WHERE x BETWEEN " + (index[0] - 1) + " AND " + (index[0] + 1)
                    + " AND y BETWEEN " + (index[1] - 1) + " AND " + (index[1] + 1)
                    + " ORDER BY burnt DESC"
                );

            using (DbCommand cmd = conn.GetCommand(SQL))
            using (DbDataReader dr = cmd.ExecuteReader())
                while (dr.Read())
                {
                    int fire_id = Convert.ToInt32(dr["fire_id"]);
                    int event_id = Convert.ToInt32(dr["event_id"]);
                    bool burnt = Convert.ToBoolean(dr["burnt"]);
                    // For state "qld", compared case-insensitively, only rows in the exposure's
                    // own cell count; elsewhere neighbouring cells count too. Because burnt is
                    // tested first, a null state only throws when a row outside the cell arrives.
                    if ((burnt || state.ToLower() != "qld") && hazards.All(h => h.EventId != event_id))
                    {
                        var @event = new EventFireHazard { EventId = event_id, FireId = fire_id, ExposureInBurnArea = burnt };
                        // Columns q1 to q20 fill slots 0 to 19; FireAus3FireDamage picks one of
                        // them at random.
                        float[] quantiles = new float[20];
                        for (int i = 0; i < 20; i++)
                        {
                            quantiles[i] = Convert.ToSingle(dr["q" + (i + 1)]);
                        }
                        @event.FactorQuantiles = quantiles;
                        hazards.Add(@event);
                    }
                }
            return hazards;
        }

        /// <summary>
        /// Only Address and LatLong exposures get features, and a point outside any loaded cell
        /// returns at once with NoLoss set. The Add steps use Dictionary.Add, so each name can be
        /// added only once. AddDistanceToTree must run before AddAspectAndSlope, which reads
        /// tree_dist, within_20m_grass and tree_dir.
        /// </summary>
        private BushfireFeatureSet RetreiveFeature(UniExposure exposure)
        {
            switch (exposure.BestRes)
            {
                case EnumResolution.Address:
                case EnumResolution.LatLong:
                    var featureSet = new BushfireFeatureSet {
                        Cell= LocationFeatureGrid.Value.Lookup((double)exposure.Latitude, (double)exposure.Longitude),
                        NumericalFeatures = new Dictionary<string, double>(),
                        CategoricalFeatures = new Dictionary<string, int>()
                    };
                    if (!featureSet.Cell.WasLoaded)
                    {
                        featureSet.NoLoss = true;
                        return featureSet;
                    }
                    featureSet = AddDistanceToTree(exposure, featureSet);
                    featureSet = AddBuildingDensity(exposure, featureSet);
                    featureSet = AddAspectAndSlope(exposure, featureSet);
                    featureSet = AddOtherFeature(exposure, featureSet);
                    return featureSet;
                case EnumResolution.Postcode:
                    throw new NotImplementedException();
                case EnumResolution.Cresta:
                    throw new NotImplementedException();
                case EnumResolution.IcaZone:
                    throw new NotImplementedException();
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Finds the exposure's sub-cell on a 1/5000-degree grid measured from the point Size west
        /// and Size north of the cell's Lat/Long, and flattens column x and row y to x + 5y, so x
        /// 2, y 3 gives 17; both indices are assumed to lie in 0..4. Cells without data get
        /// tree_dist 50, within_20m_grass 0 and no tree_dir, which AddAspectAndSlope turns into
        /// NoLoss without reading tree_dir.
        /// </summary>
        internal BushfireFeatureSet AddDistanceToTree(UniExposure exposure, BushfireFeatureSet featureSet)
        {
            int[] subIdIdx = LatLonToIndex(new double[]{
                featureSet.Cell.Long - featureSet.Cell.Size,
                featureSet.Cell.Lat  + featureSet.Cell.Size},
                new double[]{(double)exposure.Longitude, (double)exposure.Latitude}, 1/5000d);

            int subId = subIdIdx[0] + subIdIdx[1] * 5;
            int celId = featureSet.Cell.CellIdId;
            Dictionary<string, double> _featurePairs = new Dictionary<string, double>();
            _featurePairs["tree_dist"] = 50.0;
            _featurePairs["within_20m_grass"] = 0;
            if (PredictorsDistToBush.Value.ContainsKey(celId))
            {
                // Stored distances are multiplied by 1000 here, and AddAspectAndSlope divides by
                // 1000 again before its 0.01 test.
                _featurePairs["tree_dist"] = 1000 * PredictorsDistToBush.Value[celId].tree_dist[subId];
                _featurePairs["tree_dir"] = PredictorsDistToBush.Value[celId].tree_dir[subId];
                _featurePairs["within_20m_grass"] = PredictorsDistToBush.Value[celId].within_20m_grass[subId];
            }
            foreach (var kv in _featurePairs)
            {
                featureSet.NumericalFeatures.Add(kv.Key, kv.Value);
            }
            return featureSet;
        }

        /// <summary>
        /// List positions are the bit numbers that CategorySetToByte sets and the tree_aspect_dir
        /// values that AddAspectAndSlope assigns, with N at 0.
        /// </summary>
        private static List<string> Aspects = new List<string>() { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
        /// <summary>
        /// Positions 0 and 1 match the within_ba value set for each event.
        /// </summary>
        private static List<string> IsInBurnArea = new List<string>() { "0", "1" };

        /// <summary>
        /// Sets bit i for each listed label found in catArray, restarting i at 0 for each list, so
        /// "0" shares bit 0 with "N" and "1" shares bit 1 with "NE". For example, {"E", "1"} gives
        /// 0b0000_0110, the bit layout that Eval's IsIn test reads.
        /// </summary>
        internal static byte CategorySetToByte(
            IEnumerable<string> catArray)
        {
            byte x = 0;
            List<List<string>> attributes = new List<List<string>>() { Aspects, IsInBurnArea };
            foreach (List<string> attribute in attributes)
            {
                int i = 0;
                foreach (var x1 in attribute)
                {
                    if (catArray.Contains(x1)) x |= (byte)(1 << i);
                    i++;
                }
            }
            return x;
        }
        
        /// <summary>
        /// A far tree without nearby grass (tree_dist above 0.01 after unscaling and
        /// within_20m_grass below 0.5) sets NoLoss. A far tree with grass keeps the defaults:
        /// aspect category 0, effective slope 0 and slope category 1.
        /// </summary>
        private BushfireFeatureSet AddAspectAndSlope(UniExposure exposure, BushfireFeatureSet featureSet)
        {
            featureSet.CategoricalFeatures["tree_aspect_dir"] = 0;
            featureSet.NumericalFeatures["slope_effective"] = 0.0;
            featureSet.NumericalFeatures["slope_category"] = 1.0;
            double tree_dist = featureSet.NumericalFeatures["tree_dist"] / 1000.0;
            if (tree_dist > 0.01 && featureSet.NumericalFeatures["within_20m_grass"] < 0.5)
            {
                featureSet.NoLoss = true;
            } else
            {
                // For a near tree, tree_dir is read as degrees clockwise from north: the cosine
                // moves latitude and the sine moves longitude, so 90 steps tree_dist east. The
                // tree's cell supplies aspect and slope, falling back to the exposure's cell when
                // that lookup misses, and negative stored values are clamped to 0.
                if (tree_dist <= 0.01)
                {
                    double tree_dir = featureSet.NumericalFeatures["tree_dir"];
                    double lat = (double)exposure.Latitude + Math.Cos(tree_dir * Math.PI / 180) * tree_dist;
                    double lon = (double)exposure.Longitude + Math.Sin(tree_dir * Math.PI / 180) * tree_dist;
                    var cell = LocationFeatureGrid.Value.Lookup(lat, lon);
                    if (!cell.WasLoaded)
                        cell = featureSet.Cell;
                    float aspect = 0;
                    float slope = 0;
                    if (PredictorsOther.Value.ContainsKey(cell.CellIdId))
                    {
                        aspect = Math.Max(0, 2 * PredictorsOther.Value[cell.CellIdId].half_aspect);
                        slope  = Math.Max(0,     PredictorsOther.Value[cell.CellIdId].slope);
                    }
                    PredictorsAspectSlope.Value.ContainsKey(cell.CellIdId);
                    // Rounds aspect to the nearest 45 degrees and wraps 360 to 0: aspect 350 gives
                    // floor(7.78 + 0.5) = 8, and 8 mod 8 = 0, which is N.
                    featureSet.CategoricalFeatures["tree_aspect_dir"] = (int)Math.Floor(aspect / 45f + .5) % 8;
                    float effectiveSlope;
                    if (tree_dist == 0)  // should never be the case here
                    {
                        effectiveSlope = -slope;
                    } else
                    {
                        // ReSharper disable once InconsistentNaming
                        double sinB = Math.Sin(aspect * Math.PI / 180);
                        double cosB = Math.Cos(aspect * Math.PI / 180);
                        double sinT = Math.Sin(tree_dir * Math.PI / 180);
                        double cosT = Math.Cos(tree_dir * Math.PI / 180);
                        // ReSharper disable once InconsistentNaming
                        double tanC = Math.Tan(slope * Math.PI / 180);
                        // The bracket equals -cos(aspect - tree_dir) times tanC, so this is
                        // atan(cos(aspect - tree_dir) * tan(slope)) in degrees. Slope 10 with
                        // aspect equal to tree_dir gives 10, and with opposite directions gives
                        // -10.
                        effectiveSlope = (float)(-Math.Atan((-cosB * cosT - sinB * sinT) * tanC) * 180 / Math.PI);
                    }
                    featureSet.NumericalFeatures["slope_effective"] = effectiveSlope;
                    // Clamps floor(2 - effective / 5) to 1..6: effective 10 gives 1, 0 gives 2,
                    // -10 gives 4, and -20 or steeper gives 6.
                    featureSet.NumericalFeatures["slope_category"] = Math.Max(1, Math.Min(6, (int)Math.Floor(-effectiveSlope / 5f + 2)));
                }
            }
            return featureSet;
        }

        /// <summary>
        /// Uses 2800 when the cell has no row; bldg_dist must not already be present, or Add
        /// throws.
        /// </summary>
        private BushfireFeatureSet AddBuildingDensity(UniExposure exposure, BushfireFeatureSet featureSet)
        {
            Dictionary<string, double> _featurePairs = new Dictionary<string, double>();
            // default values
            _featurePairs["bldg_dist"] = 2800.0;
            // values taken from database if possible
            int celId = featureSet.Cell.CellIdId;
            if (PredictorsBuildingDensity.Value.ContainsKey(celId))
            {
                _featurePairs["bldg_dist"] = PredictorsBuildingDensity.Value[celId];
            }
            foreach (var kv in _featurePairs)
            {
                featureSet.NumericalFeatures.Add(kv.Key, kv.Value);
            }
            return featureSet;
        }

        /// <summary>
        /// Copies the cell's OtherData and doubles half_aspect into aspect. Without a row every
        /// value is 0 except aspect, which is -1.
        /// </summary>
        private BushfireFeatureSet AddOtherFeature(UniExposure exposure, BushfireFeatureSet featureSet)
        {
            Dictionary<string, double> _featurePairs = new Dictionary<string, double>();
            // default values
            _featurePairs["area_tree_100m"] = 0.0;
            _featurePairs["area_tree_1km"] = 0.0;
            _featurePairs["area_grass_100m"] = 0.0;
            _featurePairs["area_grass_1km"] = 0.0;
            _featurePairs["aspect"] = -1.0;
            _featurePairs["dem_tpi"] = 0.0;
            _featurePairs["dem_sv"] = 0.0;
            _featurePairs["dem_std"] = 0.0;
            // values taken from database if possible
            int celId = featureSet.Cell.CellIdId;
            if (PredictorsOther.Value.ContainsKey(celId))
            {
                _featurePairs["area_tree_100m"] = PredictorsOther.Value[celId].area_tree_100m;
                _featurePairs["area_tree_1km"] = PredictorsOther.Value[celId].area_tree_1km;
                _featurePairs["area_grass_100m"] = PredictorsOther.Value[celId].area_grass_100m;
                _featurePairs["area_grass_1km"] = PredictorsOther.Value[celId].area_grass_1km;
                _featurePairs["aspect"] = 2 * PredictorsOther.Value[celId].half_aspect;
                _featurePairs["dem_tpi"] = PredictorsOther.Value[celId].dem_tpi;
                _featurePairs["dem_sv"] = PredictorsOther.Value[celId].dem_sv;
                _featurePairs["dem_std"] = PredictorsOther.Value[celId].dem_std;
            }
            foreach (var kv in _featurePairs)
            {
                featureSet.NumericalFeatures.Add(kv.Key, kv.Value);
            }
            return featureSet;
        }

        /// <summary>
        /// Loads every grid row into the quad tree, passing half the row's size. If PostLoadTest
        /// fails it throws DataException, which surfaces from the Lazy's first access.
        /// </summary>
        internal static QuadTree LoadFeatureGrid(ConduitBase conn)
        {
            // Bushfire grid is 1024m
            QuadTree tree = new QuadTree(32, 32, -58.604, 99.488, 1.024);
            string commandText = "select * from " +
                conn.MakeMultipartIdentifier(Countries.ModelDbName(EnumPeril.Bushfire, "au"), "bushfire_vrg");
            using (DbCommand cmd = conn.GetCommand(commandText))
            using (DbDataReader dr = cmd.ExecuteReader())
                while (dr.Read())
                {
                    Convert.ToString(dr["cellid"]);
                    double lat = Convert.ToDouble(dr["latitude"]);
                    double lon = Convert.ToDouble(dr["longitude"]);
                    int idx = Convert.ToInt32(dr["vrg_id"]);
                    double size = Convert.ToDouble(dr["size"]) / 2;
                    tree.Load(idx, lat, lon, size);
                }

            if (!tree.PostLoadTest())
                throw new DataException("Error loading FireAUS VRG grid");

            return tree;
        }

        // Input must fit inside a square defined by reference and two points
        // normal order: longitude, latitude 
        private int[] LatLonToIndex(double[] reference, double[] point, double resolution)
        {
            return new[] { 
                (int)((point[0] - reference[0]) / resolution),
                (int)(-(point[1] - reference[1]) / resolution),
             };
        }

        /// <summary>
        /// ORs mask into the modelled flags of every 'au' row in the given table, inside the
        /// caller's transaction; the table name goes into the SQL text as given.
        /// </summary>
        internal static void SetModelled(ConduitBase dbConn, DbTransaction trans, string exposureTableName, byte mask)
        {
            string sql = $"UPDATE {exposureTableName} SET modelled = modelled | {mask} where country_code = 'au' ";
            using (DbCommand cmd = dbConn.GetCommand(trans, sql))
            {
                cmd.CommandTimeout = LongNonQueryTimeout;
                cmd.ExecuteNonQuery();
            }
        }

        protected override void CalculateLossesForHost(
            IEnumerable<UniExposure> exposures, List<Host.LocationLosses> losses)
        {
            throw new NotImplementedException();
        }
    }
}
