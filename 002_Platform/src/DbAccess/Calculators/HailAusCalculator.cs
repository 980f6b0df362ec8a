/*
 * Turns each exposure into a list of hail events from the Australian hail model database and
 * passes each event to the damage object, which writes sampled losses into a buffer or into host
 * location losses. The route depends on the exposure's best resolution. A latitude/longitude is
 * mapped to a subgrid, and each event footprint there is tested with nested ellipses. Postcode,
 * Cresta and IcaZone exposures read zone-level coverage rows instead, or spread over postcodes by
 * stored fractions when the Additional cover is present. Query results sit in static caches shared
 * by all instances, keyed by region and event range. Year number and lelr per event are collected
 * while reading and served to the damage object through delegates, so an event must be read before
 * those lookups can find it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using Risk.Platform.Data;
using Risk.Platform.DbAccess.Accessors;
using Risk.Platform.DbAccess.Calculators.Host;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Calculators
{
    internal class HailAusCalculator : UniLossCalculatorBase
    {
        /// <summary>
        /// Damage sampler given by the caller. The constructor points its year and lelr lookups at
        /// this class's static event dictionaries.
        /// </summary>
        private readonly DamageBase<EventHailHazard> _damage;

        /// <summary>
        /// Runs VerifyLocalStore once per process, on first access from InitCalculation.
        /// Lazy&lt;T&gt;'s default thread-safe mode makes later calls reuse the stored result.
        /// </summary>
        private static readonly Lazy<bool> HaveLocalFiles = new Lazy<bool>(() => VerifyLocalStore(EnumPeril.Hail, "au"));

        /// <summary>
        /// Region-level hazard caches, keyed by (region id, min event id, max event id) and then by
        /// line of business. RetrieveRegionBaseHazard picks one of the three by resolution.
        /// </summary>
        private static readonly ConcurrentDictionary<(int, int, int), ConcurrentDictionary<EnumLineOfBusiness, List<HailHazardRegion>>> PostcodeCache = new ConcurrentDictionary<(int, int, int), ConcurrentDictionary<EnumLineOfBusiness, List<HailHazardRegion>>>();
        private static readonly ConcurrentDictionary<(int, int, int), ConcurrentDictionary<EnumLineOfBusiness, List<HailHazardRegion>>> CrestaCache = new ConcurrentDictionary<(int, int, int), ConcurrentDictionary<EnumLineOfBusiness, List<HailHazardRegion>>>();
        private static readonly ConcurrentDictionary<(int, int, int), ConcurrentDictionary<EnumLineOfBusiness, List<HailHazardRegion>>> IcaZoneCache = new ConcurrentDictionary<(int, int, int), ConcurrentDictionary<EnumLineOfBusiness, List<HailHazardRegion>>>();
        /// <summary>
        /// Footprint rows per (subgrid id, min event id, max event id). They are not split by line
        /// of business because the subgrid query has no lob filter.
        /// </summary>
        private static readonly ConcurrentDictionary<(int, int, int), List<HailHazardLatLon>> SubgridCache = new ConcurrentDictionary<(int, int, int), List<HailHazardLatLon>>();


        // regionId, lob_id, postcode, frac
        private static readonly Lazy<Dictionary<int, Dictionary<EnumLineOfBusiness, Dictionary<int, double>>>>
            CrestaFracs = new Lazy<Dictionary<int, Dictionary<EnumLineOfBusiness, Dictionary<int, double>>>>(delegate
              {
                  // Zone-to-postcode fractions for Cresta zones, loaded once from the shared
                  // database on first use by AddStormsByCresta with the Additional cover.
                  ConduitBase cb = Countries.SharedDatabaseConduit.GetConduit();
                  return LoadZoneFracs(cb, "cresta");
              });

        private static readonly Lazy<Dictionary<int, Dictionary<EnumLineOfBusiness, Dictionary<int, double>>>>
            IcaZoneFracs = new Lazy<Dictionary<int, Dictionary<EnumLineOfBusiness, Dictionary<int, double>>>>(delegate
            {
                // Same structure as CrestaFracs, read from the ica_zone mapping table and used by
                // AddStormsByIcaZone.
                ConduitBase cb = Countries.SharedDatabaseConduit.GetConduit();
                return LoadZoneFracs(cb, "ica_zone");
            });

        private static readonly Lazy<Dictionary<int, int>> HailGridLookup = new Lazy<Dictionary<int, int>>(delegate
        {
            // Maps the coarse cell key computed in LatLongToSubGrid to a grid id. Loaded once from
            // the hail-specific database.
            ConduitBase cb = Countries.PerilsDependentDatabaseConduits[ModelDescriptor.HailAUS].GetConduit();
            return LoadHailGridLookup(cb);
        });

        /// <summary>
        /// Base streak values indexed by ellipse count minus one. Row n holds one value per
        /// ellipse, in the same order FootprintSizes returns them.
        /// </summary>
        private static readonly List<List<float>> CarStreaks = new List<List<float>>(3)
                                                                    {
                                                                        new List<float>{0.38f},
                                                                        new List<float>{0.53f, 0.31f},
                                                                        new List<float>{0.8f, 0.63f, 0.17f}
                                                                    };

        /// <summary>
        /// Area divisors indexed by ellipse index i in FootprintSizes. Ellipse 0 keeps the full
        /// area, ellipse 1 half of it, ellipse 2 a fifth.
        /// </summary>
        private static readonly int[] AreaFactors = new [] {1, 2, 5};


        public HailAusCalculator(ConduitService conduitService, IExposureLoader loader, LossCalculationSpec spec, DamageBase<EventHailHazard> damage) : base(conduitService, loader, spec)
        {
            _damage = damage;
            // The damage object reads year and lelr through these delegates. They only resolve
            // events already read by RetrieveLatLonBaseHazard or RetrieveRegionBaseHazard.
            _damage.YearNumLookup = YearLookup;
            _damage.LelrLookup = LelrLookup;
            // Builds the version label from the model name and the event set descriptor id.
            ModelVersionInfo = "Contoso Cat Models " + ModelName + " v7.0 (" + EventSetParams.DescriptorId +")";
        }

        /// <summary>
        /// Filled with TryAdd as rows are read, so the first value seen for an event id stays.
        /// Shared by every instance and thread.
        /// </summary>
        private static readonly ConcurrentDictionary<int, int> EventToYear = new ConcurrentDictionary<int, int>();
        private static readonly ConcurrentDictionary<int, float> EventToLelr = new ConcurrentDictionary<int, float>();

        private static int YearLookup(int eventId)
        {
            // Indexer access throws KeyNotFoundException for an event that no retrieval has read
            // yet.
            return EventToYear[eventId];
        }

        private static float LelrLookup(int eventId)
        {
            return EventToLelr[eventId];
        }

        protected override bool InitCalculation()
        {
            // Without the supplemental database the calculation cannot start, so the message is
            // set for the caller and false is returned.
            if (!Countries.HasSupplementalDb(EnumPeril.Hail, "au"))
            {
                InitErrorMessage = "HailAUS supplemental database not found. Check the connections window.";
                return false;
            }

            // Status is set before the Lazy is touched because the first evaluation runs the
            // local-store verification, which can be slow. Its result becomes the return value.
            Status = "First run setup of local files. This may take a few minutes.";

            return HaveLocalFiles.Value;
        }

        protected override void CalculateLosses(IEnumerable<UniExposure> exposures, UniLossBuffer losses)
        {
            // One conduit per call, shared by every query for this batch of exposures and closed
            // in finally even if a query or sample throws.
            ConduitBase conduit = Conduit.GetConduit();
           
            try
            {
                foreach (UniExposure exposure in exposures)
                {
                    IList<EventHailHazard> hail = RetrieveHailSizes(conduit, exposure, Parameters.MinEventId, Parameters.MaxEventId);
                    if (!hail.Any())
                    {
                        // Shared counter updated with Interlocked because batches may run on
                        // several threads.
                        Interlocked.Increment(ref TotalRowsWithNoEvent);
                    }

                    foreach (var h in hail)
                    {
                        // Each retrieved event is sampled separately. An exposure with no events
                        // adds nothing to the buffer.
                        _damage.Sample(h, exposure, losses, Parameters);
                    }
                }
            }
            finally
            {
                conduit.Close();
            }
        }
      
        protected override void CalculateLossesForHost(IEnumerable<UniExposure> exposures, List<LocationLosses> losses)
        {
            ConduitBase conduit = Conduit.GetConduit();

            try
            {
                foreach (UniExposure exposure in exposures)
                {
                    IList<EventHailHazard> hail = RetrieveHailSizes(conduit, exposure, Parameters.MinEventId, Parameters.MaxEventId);
                    if (!hail.Any())
                    {
                        Interlocked.Increment(ref TotalRowsWithNoEvent);
                    }

                    // Records whether any event produced a host loss for this exposure. The
                    // exposure is then counted as processed, otherwise as skipped.
                    var hostLossIndicator = false;
                    foreach (var h in hail)
                    {
                        // The call comes before || so SampleForHost still runs for every event
                        // after the flag becomes true. Putting the flag first would short-circuit
                        // the remaining samples.
                        hostLossIndicator = _damage.SampleForHost(h, exposure, losses, Parameters) || hostLossIndicator;
                    }
                    if (hostLossIndicator)
                        Interlocked.Increment(ref HostCalculatorBase.CalcProgress[ModelDescriptor.HailAUS].ProcessedLocations);
                    else
                        Interlocked.Increment(ref HostCalculatorBase.CalcProgress[ModelDescriptor.HailAUS].SkippedLocations);
                }
            }
            finally
            {
                conduit.Close();
            }
        }

        private static IList<EventHailHazard> RetrieveHailSizes(ConduitBase conn, UniExposure exposure, int minEventId, int maxEventId)
        {
            var ret = new List<EventHailHazard>();
            // Both bounds at zero mean the whole event set: the upper bound becomes the table
            // maximum while the lower bound stays 0.
            if (minEventId == 0 && maxEventId == 0)
            {
                maxEventId = GetMaxEventId(conn);
            }

            switch (exposure.BestRes)
            {
                case EnumResolution.Address:
                case EnumResolution.LatLong:
                    // Only exposures geocoded to address or lat/long try the point footprint path.
                    // A non-positive subgrid means the point is outside the lookup grid.
                    int subGridId = LatLongToSubGrid((double)exposure.Latitude, (double)exposure.Longitude);
                    if (subGridId <= 0)
                    {
                        // fall back to postcode, cresta or LrgID(ICA Zone) lookup
                        if (exposure.MedId.HasValue)
                        {
                            // Fallback order is postcode, then Cresta, then IcaZone, taking the
                            // first id present on the exposure.
                            AddStormsByPostcode(conn, exposure, ret, minEventId, maxEventId);
                        }
                        else if (exposure.ZoneId.HasValue)
                        {
                            AddStormsByCresta(conn, exposure, ret, minEventId, maxEventId);
                        }
                        else if (exposure.LrgId.HasValue)
                        {
                            AddStormsByIcaZone(conn, exposure, ret, minEventId, maxEventId);
                        }
                        else
                        {
                            // With no usable id the exposure simply yields no events, and the
                            // caller counts it as a row with no event.
                            Logger.Error("Lat/Lon out of bounds for exposure and no other usable resolution available at line : " +
                                         exposure.OriginFileLine);
                        }
                        break;
                    }
                    var footprints = RetrieveLatLonBaseHazard(conn, subGridId, minEventId, maxEventId);
                    // A missing postcode is passed as -1. The result is only used to tag the hail
                    // component.
                    var postcode = HailAusGeoPostcode(exposure.MedId ?? -1); // postcode lookup is for hail resolution correction
                    // PointInFootprint returns an empty hazard with event id 0 when the point lies
                    // in no ellipse, so filtering on EventId > 0 keeps only events that actually
                    // hit the location.
                    ret.AddRange(footprints.Select(storm => PointInFootprint((double)exposure.Latitude, (double)exposure.Longitude, storm, postcode)).Where(impactHaz => impactHaz.EventId > 0));
                    break;
                case EnumResolution.Postcode:
                    AddStormsByPostcode(conn, exposure, ret, minEventId, maxEventId);
                    break;
                case EnumResolution.Cresta:
                    AddStormsByCresta(conn, exposure, ret, minEventId, maxEventId);
                    break;
                case EnumResolution.IcaZone:
                    AddStormsByIcaZone(conn, exposure, ret, minEventId, maxEventId);
                    break;
                default:
                    // Any other resolution is unsupported here and stops the whole batch.
                    throw new ArgumentOutOfRangeException();
            }
            return ret;
        }

        private static int GetMaxEventId(ConduitBase conn)
        {
            // Used only when both event bounds are zero, to turn that into an explicit range for
            // the between filter.
            string sql = "SELECT max(event_id) FROM " + conn.MakeMultipartIdentifier(Countries.ModelDbName(EnumPeril.Hail, "au"), "hailaus_info_50k");
            int maxEvtId = -1;
            using (DbCommand cmd = conn.GetCommand(sql))
            {
                // Convert.ToInt32 turns the scalar into an int. The -1 default is always
                // overwritten when the command succeeds.
                maxEvtId = Convert.ToInt32(cmd.ExecuteScalar());
            }
            return maxEvtId;
        }

        /// <summary>
        /// Spreads a zone exposure over its postcodes. Each postcode's storms are tagged with that
        /// postcode's share, for example Cresta 5 mapped to postcodes with fractions 0.6 and 0.4
        /// gives two sets of components weighted 0.6 and 0.4. A zone id missing from fracDict
        /// throws KeyNotFoundException. A missing lob falls back to lob 0, which must then exist
        /// for that zone.
        /// </summary>
        private static void AddZoneStorms(ConduitBase conn, int zoneId, EnumLineOfBusiness lob, Dictionary<int, Dictionary<EnumLineOfBusiness, Dictionary<int, double>>> fracDict, List<EventHailHazard> ret, int minEventId, int maxEventId)
        {
            // Use specific postcode indicator probabilities or, failing that, all-LoB probabilities
            Dictionary<int, double> zoneFracs = 
                !fracDict[zoneId].ContainsKey(lob) 
                    ? fracDict[zoneId][(EnumLineOfBusiness)0] 
                    : fracDict[zoneId][lob];

            foreach (var postcode in zoneFracs.Keys)
            {
                // Postcode rows are queried with the exposure's own lob, even when the fractions
                // came from the lob 0 fallback.
                IEnumerable<HailHazardRegion> storms = RetrieveRegionBaseHazard(conn, postcode, lob, EnumResolution.Postcode, minEventId, maxEventId);

                ret.AddRange(storms.Select(s => AuHailHazard(s, zoneFracs[postcode])));
            }
        }

        private static void AddStormsByIcaZone(ConduitBase conn, UniExposure exposure, List<EventHailHazard> ret, int minEventId, int maxEventId)
        {
            var iczLoc = exposure.LrgId.Value;
            // Ids outside 1 to 49 are logged, but the lookup still runs with the given id.
            if (iczLoc <= 0 || iczLoc >= 50)
            {
                Logger.Error("Trying to use an unknown cresta in HailAUS: " + exposure.LrgId + " Origin file line: " +
                             exposure.OriginFileLine);
            }
            // With the Additional cover the zone is spread over postcodes by fraction. Otherwise
            // zone-level coverage rows are used directly with fraction 1.0.
            if(exposure.Covers.Select(x => x.CoverId).Contains(EnumCover.Additional))
            {
                AddZoneStorms(conn, exposure.LrgId.Value, exposure.LobId, IcaZoneFracs.Value, ret, minEventId, maxEventId);
            }
            else
            {
                IEnumerable<HailHazardRegion> storms = RetrieveRegionBaseHazard(conn, iczLoc, exposure.LobId, EnumResolution.IcaZone,  minEventId, maxEventId);
                ret.AddRange(storms.Select(s => AuHailHazard(s)));
            }
        }

        private static void AddStormsByCresta(ConduitBase conn, UniExposure exposure, List<EventHailHazard> ret, int minEventId, int maxEventId)
        {
            var zoneLoc = exposure.ZoneId.Value;
            // Same range check as the IcaZone path: logged, not rejected.
            if (zoneLoc <= 0 || zoneLoc >= 50)
            {
                Logger.Error("Trying to use an unknown cresta in HailAUS: " + exposure.ZoneId + " Origin file line: " +
                             exposure.OriginFileLine);
            }
            if (exposure.Covers.Select(x => x.CoverId).Contains(EnumCover.Additional))
            {
                AddZoneStorms(conn, exposure.ZoneId.Value, exposure.LobId, CrestaFracs.Value, ret, minEventId, maxEventId);
            }
            else
            {
                IEnumerable<HailHazardRegion> storms = RetrieveRegionBaseHazard(conn, zoneLoc, exposure.LobId, EnumResolution.Cresta, minEventId, maxEventId);
                ret.AddRange(storms.Select(s => AuHailHazard(s)));
            }
        }

        private static void AddStormsByPostcode(ConduitBase conn, UniExposure exposure, List<EventHailHazard> ret, int minEventId, int maxEventId)
        {
            // MedId must have a value here. Callers reach this method only when the resolution is
            // Postcode or when MedId.HasValue was checked.
            var loc = HailAusGeoPostcode(exposure.MedId.Value);
            // A zero result is logged and still queried, which normally returns no rows.
            if (loc == 0)
            {
                Logger.Error("Trying to use an unknown postcode in HailAUS: " + exposure.MedId + " Origin file line: " +
                             exposure.OriginFileLine);
            }
            IEnumerable<HailHazardRegion> storms = RetrieveRegionBaseHazard(conn, loc, exposure.LobId, EnumResolution.Postcode, minEventId, maxEventId);
            ret.AddRange(storms.Select(s => AuHailHazard(s)));
        }

        private static IEnumerable<HailHazardLatLon> RetrieveLatLonBaseHazard(ConduitBase conn, int subGridId, int minEventId, int maxEventId)
        {
            List<HailHazardLatLon> ret;
            // Cache hits return the stored list itself, so callers must not change it.
            // RetrieveHailSizes only reads it.
            if (SubgridCache.TryGetValue((subGridId, minEventId, maxEventId), out ret))
            {
                return ret;
            }

            // Joins subgrid coverage with event attributes and keeps events inside the requested
            // id range, ordered by event id.
            const string sqlTemplate = @"SELECT  h.event_id, max_hail_stone_size, footprint_area, orientation, lon, lat, l_to_w, year_num, lelr, month, day, hour
                              FROM {0} join {1} h on cvg.event_id = h.event_id
                              where cvg.subgrid_id = {2} and h.event_id between {3} and {4} order by cvg.event_id";

            string sql = string.Format(sqlTemplate, conn.MakeMultipartIdentifier(Countries.ModelDbName(EnumPeril.Hail, "au"), "subgrid_evt cvg"), conn.MakeMultipartIdentifier(Countries.ModelDbName(EnumPeril.Hail, "au"), "hailaus_info_50k"), subGridId, minEventId, maxEventId);
            ret = new List<HailHazardLatLon>();
            using (DbCommand cmd = conn.GetCommand(sql))
            {
                // Long timeout, since a subgrid can match many events across the full event set.
                cmd.CommandTimeout = LongNonQueryTimeout;
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        var evtId = Convert.ToInt32(rdr["event_id"]);
                        var ho = new HailHazardLatLon
                                     {
                                         EventId = evtId,
                                         MaxSize = Convert.ToSingle(rdr["max_hail_stone_size"]), 
                                         Area = Convert.ToSingle(rdr["footprint_area"]),
                                         OrientationId = Convert.ToByte(rdr["orientation"]),
                                         Month = Convert.ToByte(rdr["month"]),
                                         Day = Convert.ToByte(rdr["day"]),
                                         Hour = Convert.ToByte(rdr["hour"]),
                                         Lon = Convert.ToSingle(rdr["lon"]),
                                         Lat = Convert.ToSingle(rdr["lat"]),
                                         LtoW = Convert.ToSingle(rdr["l_to_w"])
                                     };

                        ret.Add(ho);
                        // Year and lelr are not kept on the footprint. They go to the shared
                        // dictionaries read later by the damage object through the delegates.
                        EventToYear.TryAdd(evtId, Convert.ToInt32(rdr["year_num"]));
                        EventToLelr.TryAdd(evtId, Convert.ToSingle(rdr["lelr"]));
                    }
                }
            }

            // When local caching is turned off, results are returned without being stored, so
            // every exposure queries again.
            if (DoNotUseLocalCache)
            {
                return ret;
            }

            if (subGridId > 0)
            {
                // Two threads missing the cache for the same key both query. TryAdd keeps the
                // first list, and each thread returns its own.
                SubgridCache.TryAdd((subGridId, minEventId, maxEventId), ret);
            }


            return ret;
        }

        private static IEnumerable<HailHazardRegion> RetrieveRegionBaseHazard(ConduitBase conn, int geoRegion, EnumLineOfBusiness lob, EnumResolution enumResolution, int minEventId,
                                                                              int maxEventId)
        {
            // Postcode is the default. Cresta and IcaZone switch both the column/table prefix and
            // the cache used.
            var cache = PostcodeCache;
            string regionString = "postcode";
            if (enumResolution == EnumResolution.Cresta)
            {
                regionString = "cresta";
                cache = CrestaCache;
            }
            else if (enumResolution == EnumResolution.IcaZone)
            {
                regionString = "ica_zone";
                cache = IcaZoneCache;
            }
            // Region id and the three coverage columns come from the zone coverage table. The
            // constant frac column is selected but not read below.
            const string sqlTemplate = @"SELECT  h.[event_id]
                            ,cvg.{0} region_id
                            ,1.0 frac
	                        ,max_hail_stone_size, footprint_area, orientation, lon, lat, l_to_w, year_num, lelr, month, day, hour
                            ,cv_ft_0 
                            ,cv_ft_1
                            ,cv_ft_2 
                        FROM {1} cvg
                        join {2} h on cvg.event_id = h.event_id
                        where cvg.{0} = {3} and lob_id = {4} and h.event_id between {5} and {6} order by cvg.event_id";

            // All values formatted in are ints or code-chosen strings, and the lob is written as
            // its integer value.
            string sql = string.Format(sqlTemplate, regionString, conn.MakeMultipartIdentifier(Countries.ModelDbName(EnumPeril.Hail, "au"), regionString + "_cvg"), conn.MakeMultipartIdentifier(Countries.ModelDbName(EnumPeril.Hail, "au"), "hailaus_info_50k"), geoRegion, (int)lob, minEventId, maxEventId);

            ConcurrentDictionary<EnumLineOfBusiness, List<HailHazardRegion>> dict;
            List<HailHazardRegion> ret;
            // A hit needs both the region/range key and an entry for this lob, since the same
            // region can be queried for several lines of business.
            if (cache.TryGetValue((geoRegion, minEventId, maxEventId), out dict) && dict.TryGetValue(lob, out ret))
            {
                return ret;
            }

            ret = new List<HailHazardRegion>();
            using (DbCommand cmd = conn.GetCommand(sql))
            {
                cmd.CommandTimeout = LongNonQueryTimeout;
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        var evtId = Convert.ToInt32(rdr["event_id"]);

                        // Coverage always holds three values, one per possible ellipse.
                        // HazardToHailComponent reads only the first footprint-size-count of them.
                        var ho = new HailHazardRegion
                        {
                            Region =Convert.ToInt32(rdr["region_id"]),
                            EventId=evtId,
                            MaxSize = Convert.ToSingle(rdr["max_hail_stone_size"]),
                            Area = Convert.ToSingle(rdr["footprint_area"]),
                            Month = Convert.ToByte(rdr["month"]),
                            Day = Convert.ToByte(rdr["day"]),
                            Hour = Convert.ToByte(rdr["hour"]),
                            Coverage = new List<float>
                                       {
                                           Convert.ToSingle(rdr["cv_ft_0"]),
                                           Convert.ToSingle(rdr["cv_ft_1"]),
                                           Convert.ToSingle(rdr["cv_ft_2"])
                                       }
                        };

                        ret.Add(ho);
                        EventToYear.TryAdd(evtId, Convert.ToInt32(rdr["year_num"]));
                        EventToLelr.TryAdd(evtId, Convert.ToSingle(rdr["lelr"]));
                    }
                }
            }

            if (DoNotUseLocalCache)
            {
                return ret;
            }

            ConcurrentDictionary<EnumLineOfBusiness, List<HailHazardRegion>> newDict;
            // Adds the lob list to an existing region entry, or creates the region entry. If
            // another thread adds the same key meanwhile, its entry wins and this list is not
            // stored.
            if (cache.TryGetValue((geoRegion, minEventId, maxEventId), out newDict))
            {
                newDict.TryAdd(lob, ret);
            }
            else
            {
                newDict = new ConcurrentDictionary<EnumLineOfBusiness, List<HailHazardRegion>>();
                newDict.TryAdd(lob, ret);
                cache.TryAdd((geoRegion, minEventId, maxEventId), newDict);
            }

            return ret;
        }

        private static float OrientationIdToAngle(int orientationId)
        {
            // Maps ids 0 to 15 to angles in 22.5-degree steps, for example 6 gives 135 degrees.
            // Any other id throws.
            switch (orientationId)
            {
                case 0:
                    return 0f;
                case 1:
                    return 22.5f;
                case 2:
                    return 45f;
                case 3:
                    return 67.5f;
                case 4:
                    return 90f;
                case 5:
                    return 112.5f;
                case 6:
                    return 135f;
                case 7:
                    return 157.5f;
                case 8:
                    return 180f;
                case 9:
                    return 202.5f;
                case 10:
                    return 225f;
                case 11:
                    return 247.5f;
                case 12:
                    return 270f;
                case 13:
                    return 292.5f;
                case 14:
                    return 315f;
                case 15:
                    return 337.5f;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        internal static void SetModelled(ConduitBase dbConn, DbTransaction trans, string exposureTableName, byte mask)
        {
            // ORs the mask bits into the modelled column of every 'au' row inside the caller's
            // transaction, so bits already set stay set.
            var sql = "UPDATE " + exposureTableName + " SET modelled = modelled | " + mask + " where country_code = 'au' ";
            using (var cmd = dbConn.GetCommand(trans, sql))
            {
                cmd.CommandTimeout = LongNonQueryTimeout;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Finds the coarse 0.75-degree cell by rounding the offsets from the origin values, then a
        /// 10-by-10 inner cell. For example lat -34.0, lon 151.3 gives y 13, x 51 and key 13 + 51 *
        /// 45 = 2308. The cell's min corner is -33.75, 151.5, so inner lat is trunc(10 * 0.125 /
        /// 0.75) = 1 and inner lon is trunc(10 * 0.175 / 0.75) = 2. The result is grid id * 1000 +
        /// 12.
        /// </summary>
        private static int LatLongToSubGrid(double latitude, double longitude)
        {
            var y = Convert.ToInt32((latitude - -43.5) / 0.75);
            var x = Convert.ToInt32((longitude - 113.25) / 0.75);
            // The key packs y and x together with a multiplier of 45, matching the nat_grid keys
            // loaded into HailGridLookup.
            var key = y + x * 45;
            if (!HailGridLookup.Value.ContainsKey(key))
            {
                // A key with no entry means no hail grid covers the point, and the caller falls
                // back to zone lookups.
                return -1;
            }

            int globalGridId = HailGridLookup.Value[key];
            
            double minLat = y * 0.75 - 43.5;
            double minLon = x * 0.75 + 113.25;

            // Rounding to the nearest cell leaves the point within 0.375 degrees of the min
            // corner. Adding 0.375 moves the offset to 0 to 0.75, which maps to inner index 0 to
            // 10.
            int innerLatId = Convert.ToInt32(Math.Truncate(10 * (latitude - minLat + 0.375) / 0.75));
            int innerLonId = Convert.ToInt32(Math.Truncate(10 * (longitude - minLon + 0.375) / 0.75));

            return (globalGridId * 1000) + (10 * innerLatId) + innerLonId;
        }

        private static EventHailHazard AuHailHazard(HailHazardRegion hazard, double fraction = 1.0)
        {
            // Wraps one region row as an event with a single component carrying the given
            // fraction. It is 1.0 except when called from AddZoneStorms.
            return new EventHailHazard {  EventId = hazard.EventId,
                                          Month = hazard.Month,
                                          Hour = hazard.Hour,
                                          IsWeekday = IsWeekday(hazard.Month, hazard.Day),
                                          HailComponents = new List<HailComponent>
                                                                       {
                                                                           HazardToHailComponent(hazard, fraction)
                                                                       }
            };
        }

        private static HailComponent HazardToHailComponent(HailHazardRegion hazard, double fraction)
        {
            var footprintSizes = FootprintSizes(hazard.MaxSize, hazard.Area);
            // Picks the streak row that matches the number of ellipses, so streaks and footprint
            // sizes line up by index.
            var streaks = CarStreaks[footprintSizes.Count - 1];
            if (hazard.Area < AreaFactorStart)
            {
                // Small footprints raise each streak toward 1 in proportion to how far the area
                // falls below AreaFactorStart. For example one ellipse, base 0.38 and area 120
                // gives 0.38 + 0.62 * 0.5 = 0.69, and area 0 gives 1.
                streaks = streaks.Select(s => s + (1 - s) * (1 - (hazard.Area / AreaFactorStart))).ToList();
            }
            return new HailComponent
                      {
                          Postcode = hazard.Region,
                          Fraction = fraction,
                          Sweep = footprintSizes.Select((s, index) => new HailSize {Size = s.StoneSize, Coverage = hazard.Coverage[index], Streak = streaks[index]}).ToList()
                      };
        }

        private static bool IsWeekday(int month, int day)
        {
            // Months 1, 4 and 12 need day above 3, all others day above 2.
            switch (month)
            {
                case 1:
                case 4:
                case 12:
                    return day > 3;
                default:
                    return day > 2;
            }
        }

        private const float AreaFactorStart = 240;

        /// <summary>
        /// Splits a footprint into one to three nested ellipses by maximum stone size: 3 at 6.2 or
        /// more, 2 at 4.2 or more, else 1. The list runs from the largest stone on the smallest
        /// area to the smallest stone on the full area. For max 5.0 and area 300 it gives (5.0,
        /// 150) then (2.5, 300).
        /// </summary>
        private static List<EllipseInfo> FootprintSizes(float maxStoneSize, float maxArea)
        {
            int ellipseCount;
            const float sizeThreshold3 = 6.2f;
            const float sizeThreshold2 = 4.2f;

            if (maxStoneSize >= sizeThreshold3)
            {
                ellipseCount = 3;
            }
            else if (maxStoneSize >= sizeThreshold2)
            {
                ellipseCount = 2;
            }
            else
            {
                ellipseCount = 1;
            }

            var ret = new List<EllipseInfo>(3);
            for (int i = ellipseCount - 1; i >= 0; i--)
            {
                // For ellipse i the stone size is max * (i + 1) / count and the area is maxArea
                // divided by AreaFactors[i].
                ret.Add(new EllipseInfo {StoneSize = maxStoneSize * (i + 1) / ellipseCount, Area = maxArea / AreaFactors[i]});
            }
            return ret;
        }

        private static EventHailHazard PointInFootprint(double latitude, double longitude,  HailHazardLatLon footprint, int postcode)
        {
            var footprintSizes = FootprintSizes(footprint.MaxSize, footprint.Area);

            var streaks = CarStreaks[footprintSizes.Count - 1];
            int i = 0;
            // Tests ellipses in FootprintSizes order, so the first match is the innermost ellipse
            // holding the point and gives the largest stone. Counter i keeps the streak index in
            // step.
            foreach (var footprintSize in footprintSizes)
            {
                if (PointInEllipse(longitude, latitude, footprintSize.Area, footprint.Lon, footprint.Lat,
                                   footprint.LtoW, OrientationIdToAngle(footprint.OrientationId)))
                {
                    return new EventHailHazard
                           {
                               EventId = footprint.EventId,
                               Month = footprint.Month,
                               Hour = footprint.Hour,
                               IsWeekday = IsWeekday(footprint.Month, footprint.Day),
                               HailComponents = new List<HailComponent>
                                                {
                                                  new HailComponent
                                                  {
                                                      Postcode = postcode,
                                                      Fraction = 1.0,
                                                      Sweep = new List<HailSize>
                                                              {
                                                                new HailSize
                                                                {
                                                                    // A point hit takes one size with full coverage,
                                                                    // unlike the region path, which carries per-ellipse
                                                                    // coverage fractions.
                                                                    Size = footprintSize.StoneSize,
                                                                    Coverage = 1.0F,
                                                                    Streak = streaks[i]
                                                                }
                                                              }
                                                  }
                                                }
                           };
                }
                ++i;
            }
            // Miss marker: event id stays 0 and the sweep is empty. RetrieveHailSizes filters
            // these out.
            return new EventHailHazard{ HailComponents = new List<HailComponent>
                                                        {
                                                            new HailComponent
                                                            {
                                                                Sweep = new List<HailSize>()
                                                            }
                                                        }};
        }

        private static Dictionary<int, Dictionary<EnumLineOfBusiness, Dictionary<int, double>>> LoadZoneFracs(ConduitBase conduitBase, string regionType)
        {
            // regionId, lob_id, postcode, frac
            var ret = new Dictionary<int, Dictionary<EnumLineOfBusiness, Dictionary<int, double>>>();

            // The identifier is built from the region type and then suffixed with _to_postcode,
            // and rows are ordered by region, lob and postcode.
            var sql = " select " + regionType + ", lob_id, postcode, frac from " + conduitBase.MakeMultipartIdentifier(Countries.ModelDb["au"], regionType) + "_to_postcode order by " + regionType + ", lob_id, postcode";

            using (var cmd = conduitBase.GetCommand(sql))
            {
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        int regionId = Convert.ToInt32(rdr[regionType]);
                        var lob = (EnumLineOfBusiness) Convert.ToInt32(rdr["lob_id"]);
                        var postcode = Convert.ToInt32(rdr["postcode"]);
                        var frac = Convert.ToDouble(rdr["frac"]);
                        if (!ret.ContainsKey(regionId))
                        {
                            ret.Add(regionId, new Dictionary<EnumLineOfBusiness, Dictionary<int, double>>());
                        }
                        if (!ret[regionId].ContainsKey(lob))
                        {
                            ret[regionId].Add(lob, new Dictionary<int, double>());
                        }
                        // Dictionary.Add throws if the same region, lob and postcode appear twice,
                        // which stops the Lazy that called this.
                        ret[regionId][lob].Add(postcode, frac);
                    }
                }
            }

            return ret;
        }

        private static Dictionary<int, int> LoadHailGridLookup(ConduitBase conn)
        {

            var ret = new Dictionary<int, int>();

            var sql = "select nat_grid, grid_id from " + conn.MakeMultipartIdentifier(Countries.ModelDbName(EnumPeril.Hail, "au"), "nat_grid");

            using (var cmd = conn.GetCommand(sql))
            {
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        var globalGridId = Convert.ToInt32(rdr["nat_grid"]) ;
                        var localGridId = Convert.ToInt32(rdr["grid_id"]);
                        // A repeated nat_grid value throws from Dictionary.Add.
                        ret.Add(globalGridId, localGridId);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Treats the footprint as an ellipse in degree space. Axis lengths are derived from area
        /// and length-to-width, then scaled to degrees with per-degree factors at the footprint
        /// latitude. The two foci are placed either side of the centre along the orientation. The
        /// point is inside when its summed distance to both foci does not exceed the major axis.
        /// </summary>
        private static bool PointInEllipse(double locLon, double locLat, float ellipseArea, float lon, float lat, float gridLtoW, float orientation)
        {
            const double metresAtEquator = 111.132954;
            const float metresAtPole = 111.13295F;

            var metresPerDegLat = (metresAtEquator - 0.559822 * Math.Cos(2.0 * lat * Math.PI / 180.0) + 0.001175 * Math.Cos(4.0 * lat * Math.PI / 180.0));
            var metresPerDegLon = (metresAtPole * Math.Cos(lat * Math.PI / 180.0));
            var orientationInRadians = orientation * (Math.PI / 180.0);

            // Offset from the centre to each focus, applied along the orientation in the focus
            // coordinates below.
            var smAxis = Math.Sqrt(ellipseArea * (gridLtoW - (1 / gridLtoW)) / Math.PI);

            var cosOrientation = Math.Cos(orientationInRadians);
            var sinOrientation = Math.Sin(orientationInRadians);

            // Major axis length in degrees. The orientation's cosine and sine weight the longitude
            // and latitude scales.
            var samAxis = 2 * Math.Sqrt(gridLtoW * ellipseArea * ((cosOrientation * cosOrientation / (metresPerDegLon * metresPerDegLon)) + (sinOrientation * sinOrientation / (metresPerDegLat * metresPerDegLat))) / Math.PI);

            var focalLength2 = Length(locLon, locLat, lon + (smAxis * cosOrientation / metresPerDegLon), lat + (smAxis * sinOrientation / metresPerDegLat));
            var focalLength1 = Length(locLon, locLat, lon - (smAxis * cosOrientation / metresPerDegLon), lat - (smAxis * sinOrientation / metresPerDegLat));
            // A sum equal to the axis within _tolerance counts as on the boundary and is inside.
            if (Math.Abs(focalLength2 + focalLength1 - samAxis) < _tolerance)
            {
                return true;
            }
            if (focalLength2 + focalLength1 < samAxis)
            {
                return true;
            }
            return false;
        }

        private static float _tolerance = 0.00001F;
        /// <summary>
        /// Plain Euclidean distance in degrees, with no correction for latitude beyond what
        /// PointInEllipse already applied to the foci.
        /// </summary>
        private static double Length(double p1X, double p1Y, double p2X, double p2Y)
        {
            var xDif = p2X - p1X;
            var yDif = p2Y - p1Y;
            return (Math.Sqrt(xDif * xDif + yDif * yDif));
        }
    }
}
