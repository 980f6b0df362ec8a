/*
 * Computes New Zealand earthquake losses for residential exposures. It reads per-event damage and
 * claims values from the model database and hands each event to a QuakeNzDamage object for
 * sampling. Each exposure is first resolved to a lookup key at its best resolution, falling back
 * from lat/long to postcode to cresta when data is missing. Year built and structure type then
 * pick an age band and structure row, or a weighted blend of age bands. Two lazily loaded statics,
 * a local-store check and an event-to-year map, are shared by every instance, and the year map
 * reaches the damage object through a delegate set in the constructor.
 */
#region

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using Risk.Platform.Data;
using Risk.Platform.DbAccess.Accessors;
using Risk.Platform.DbAccess.Calculators.Host;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;

#endregion

namespace Risk.Platform.DbAccess.Calculators
{
    /// <summary>
    /// Result of an rf_address lookup: the grid cell key used for the event query and the
    /// liquefaction index carried onto each event record.
    /// </summary>
    class AddressIdProps
    {
        public int CellIdId;
        public byte LiquefactionPotential;
    }

    /// <summary>
    /// Maps a sample to an item by cumulative thresholds: items are added with non-decreasing
    /// chances, and a sample picks the first item whose threshold exceeds it.
    /// </summary>
    class Chances<T>
    {
        /// <summary>
        /// Parallel lists: _cumultative[i] is the threshold for _lookups[i], kept in non-decreasing
        /// order by Add.
        /// </summary>
        readonly List<double> _cumultative = new List<double>();
        readonly List<T> _lookups = new List<T>();

        public void Add(T lookup, double chance)
        {
            // The first item is accepted with any chance; each later item must be at least the
            // previous threshold, equal values included, otherwise ArgumentException is thrown.
            if (_cumultative.Count != 0)
                if (_cumultative.Count <= 0 || !(_cumultative[_cumultative.Count - 1] <= chance))
                    throw new ArgumentException("chance value invalid", "chance");
            _cumultative.Add(chance);
            _lookups.Add(lookup);
        }

        public T Lookup(double sample)
        {
            // Counts the leading thresholds that are less than or equal to the sample. With
            // thresholds 0.2, 0.5, 1.0, a sample of 0.3 gives 1, a sample of 0.2 also gives 1, and
            // a sample of 0.1 gives 0.
            var idx = _cumultative.TakeWhile(d => !(sample < d)).Count();
            // A sample at or above the last threshold (1.0 in the example) runs past the end and
            // returns default(T) instead of throwing.
            return idx >= _lookups.Count ? default(T) : _lookups[idx];
        }
    }

    internal class QuakeNzCalculator : UniLossCalculatorBase
    {
        /// <summary>
        /// Evaluated once per process on the first InitCalculation call, then reused by every
        /// instance.
        /// </summary>
        private static readonly Lazy<bool> HaveLocalFiles =
            new Lazy<bool>(
                () =>
                VerifyLocalStore(EnumPeril.Quake, "nz")
                );

        /// <summary>
        /// Event id to year number, loaded once from the quakenz_info_50k table on first use and
        /// shared by all instances.
        /// </summary>
        private static readonly Lazy<Dictionary<int, int>> EventToYear =
            new Lazy<Dictionary<int, int>>(
                () =>
                LoadEventProperty<int>(
                    Countries.PerilsDependentDatabaseConduits[ModelDescriptor.QuakeNZ].GetConduit(),
                    Countries.ModelDbName(EnumPeril.Quake, "nz"),
                    "quakenz_info_50k",
                    "year_num"));

        private readonly bool _includeLiquefaction;
        private readonly QuakeNzDamage _damage;
        private readonly QuakeNzLatLongLookup _latLongLookup;

        public QuakeNzCalculator(ConduitService conduitService, IExposureLoader loader, LossCalculationSpec spec, DamageBase<EventQuakeHazard> damage)
            : base(conduitService, loader, spec)
        {
            // The cast throws InvalidCastException if any other DamageBase subtype is passed in.
            _damage = (QuakeNzDamage) damage;
            // Wires the damage object to the shared year map, so the map is only loaded when the
            // damage code first asks for a year.
            _damage.YearNumLookup = YearLookup;
            // Every event gets a LELR of zero here.
            _damage.LelrLookup = (eventId) => 0f;
            _latLongLookup = new QuakeNzLatLongLookup();
            // The same liquefaction flag drives both the lat/long lookup in RetrieveHazard and the
            // damage sampling.
            _includeLiquefaction = Parameters.IncludeLiquefaction;
            _damage.UsingLiquefaction = _includeLiquefaction;
            ModelVersionInfo = $"Northwind Analytics {ModelName} v3.0 ({EventSetParams.DescriptorId})";
        }

        private static int YearLookup(int eventId)
        {
            // The Dictionary indexer throws KeyNotFoundException for an event id missing from the
            // info table.
            return EventToYear.Value[eventId];
        }

        protected override bool InitCalculation()
        {
            // Status is set before the Lazy is forced, so the message is already in place while
            // the first, possibly slow, verification runs.
            Status = "First run setup of local files. This may take a few minutes.";
            return HaveLocalFiles.Value;
        }

        protected override void CalculateLosses(IEnumerable<UniExposure> exposures, UniLossBuffer losses)
        {
            // The connection is opened once per batch and shared by every hazard query below; the
            // finally block closes it even if sampling throws.
            var connection = Conduit.GetConduit();

            try
            {
                // Non-residential exposures are skipped here without logging, unlike the host
                // path.
                foreach (var exposure in exposures)
                    if (exposure.LobId == EnumLineOfBusiness.Residential)
                    {
                        var hazardEvents = RetrieveHazard(connection, exposure);
                        // Atomic increment because TotalRowsWithNoEvent is a shared counter that
                        // concurrent batches may update.
                        if (hazardEvents.Count() == 0)
                            Interlocked.Increment(ref TotalRowsWithNoEvent);
                        foreach (var hazardEvent in hazardEvents)
                            _damage.Sample(hazardEvent, exposure, losses, Parameters);
                    }
            }
            finally
            {
                connection.Close();
            }
        }

        protected override void CalculateLossesForHost(IEnumerable<UniExposure> exposures, List<LocationLosses> losses)
        {
            var connection = Conduit.GetConduit();

            try
            {
                foreach (var exposure in exposures)
                {
                    // Non-residential exposures are logged and skipped, and they are counted in
                    // neither ProcessedLocations nor SkippedLocations.
                    if (exposure.LobId != EnumLineOfBusiness.Residential)
                    {
                        Logger.Warn(string.Format("LocationSID {0} (line {1}) is {2}. QuakeNZ only supports residential occupancy as of version 2.0", exposure.LocId,
                                                  exposure.OriginFileLine, exposure.LobId));
                        continue;
                    }

                    var hazardEvents = RetrieveHazard(connection, exposure);
                    if (hazardEvents.Count() == 0)
                        Interlocked.Increment(ref TotalRowsWithNoEvent);
                    var foundHazardEvents = false;
                    foreach (var hazardEvent in hazardEvents)
                        foundHazardEvents |= _damage.SampleForHost(hazardEvent, exposure, losses, Parameters);
                    // A location counts as processed if any of its events produced a host loss,
                    // and as skipped otherwise, including when no hazard rows were found.
                    if (foundHazardEvents)
                        Interlocked.Increment(ref HostCalculatorBase.CalcProgress[ModelDescriptor.QuakeNZ].ProcessedLocations);
                    else
                        Interlocked.Increment(ref HostCalculatorBase.CalcProgress[ModelDescriptor.QuakeNZ].SkippedLocations);
                }
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        ///     Retrieves the damage and claims per event for the location at its best available resolution
        /// </summary>
        /// <returns>An IEnumerable of all the EventQuakeHazard's associated with the location</returns>
        private IEnumerable<EventQuakeHazard> RetrieveHazard(ConduitBase conn, UniExposure exposure)
        {
            var results = new List<EventQuakeHazard>();
            int eventLookupKey;
            string eventLookupCol, damageTable, claimsTable;
            // Stay -1 unless the exposure resolves through an address or a lat/long grid cell, and
            // are copied unchanged onto every event record.
            var liquefactionPotential = -1;
            var cellIdId = -1;
            // Chooses the key column and the damage/claims table pair from the resolution. When
            // data is missing it rewrites exposure.BestRes to the resolution actually used and
            // jumps to that case. An exposure that cannot be resolved returns an empty list.
            switch (exposure.BestRes)
            {
                case EnumResolution.Cresta:
                    if (!exposure.ZoneId.HasValue)
                    {
                        HasLogWarnings = true;
                        Logger.Error("Attempting Cresta hazard lookup but no cresta is present, exposure discarded. File line = " + exposure.OriginFileLine);
                        return results;
                    }
                    eventLookupKey = exposure.ZoneId.Value;
                    eventLookupCol = "cresta";
                    damageTable = "quakenz_cresta_50k";
                    claimsTable = "quakenz_cresta_claims_50k";
                    break;
                case EnumResolution.Address:
                    // Address resolution has no fallback; if rf_address has no row, the key is
                    // CellIdId 0 from the default AddressIdProps.
                    var adProps = RetrieveAddressIdProps(conn, exposure);
                    eventLookupKey = adProps.CellIdId;
                    eventLookupCol = "cell_id_id";
                    damageTable = "quakenz_cell_id_id_50k";
                    claimsTable = "quakenz_claims_50k";
                    liquefactionPotential = adProps.LiquefactionPotential;
                    cellIdId = adProps.CellIdId;
                    break;
                case EnumResolution.LatLong:
                    var latLongProps = _latLongLookup.LookupLatLongProps((double) exposure.Latitude, (double) exposure.Longitude, _includeLiquefaction);
                    // A negative CellIdId means the point fell outside the grid. The fallback
                    // order is postcode if present, otherwise cresta, otherwise discard.
                    if (latLongProps.CellIdId < 0) //We need to fall back
                    {
                        HasLogWarnings = true;
                        if(!exposure.MedId.HasValue)
                        {
                            if (exposure.ZoneId.HasValue)
                            {
                                exposure.BestRes = EnumResolution.Cresta;
                                goto case EnumResolution.Cresta;
                            }
                            Logger.Info("Hazard lookup failed at all resolutions file line = " + exposure.OriginFileLine + ". Exposure discarded.");
                            return results;
                        }
                        // After this the Postcode case is entered with MedId known to have a
                        // value, so its own fallback branch is not taken.
                        exposure.BestRes = EnumResolution.Postcode;

                    }
                    else
                    {
                        eventLookupKey = latLongProps.CellIdId;
                        eventLookupCol = "cell_id_id";
                        damageTable = "quakenz_cell_id_id_50k";
                        claimsTable = "quakenz_claims_50k";
                        liquefactionPotential = latLongProps.LiquefactionPotential;
                        cellIdId = latLongProps.CellIdId;
                        break;
                    }
                    goto case EnumResolution.Postcode;//Fall back to postcode
                case EnumResolution.Postcode:
                    // Reached directly or from the lat/long fallback; a missing postcode drops to
                    // cresta, then to discard.
                    if (!exposure.MedId.HasValue)
                    {
                        HasLogWarnings = true;
                        Logger.Error("Attempting postcode hazard lookup but no postcode is present, trying cresta lookup. File line = " + exposure.OriginFileLine);
                        if (!exposure.ZoneId.HasValue)
                        {
                            Logger.Info("Hazard lookup failed at all resolutions file line = " + exposure.OriginFileLine + ". Exposure discarded.");
                            return results;
                        }
                        exposure.BestRes = EnumResolution.Cresta;
                        goto case EnumResolution.Cresta;
                    }
                    eventLookupKey = exposure.MedId.Value;
                    eventLookupCol = "postcode";
                    damageTable = "quakenz_postcode_50k";
                    claimsTable = "quakenz_postcode_claims_50k";
                    break;
                default:
                    throw new ArgumentOutOfRangeException("exposure", "Unsupported BestRes for QuakeNZ. Value=" + exposure.BestRes + " Origin file line: " + exposure.OriginFileLine);
            }
            // Example: year 1975 with structure 31 gives age band 2 and structure 31. Year 1950
            // with an unlisted type 99 gives structure 1 and age band 3.
            var age_band = AgeBand(exposure.Props.YearBuilt, exposure.Props.StructureType);
            var structure = DefinedStructureType(exposure.Props.StructureType);

            // A negative year with structure type 0 selects the age 0 / structure 0 rows instead
            // of the computed band.
            if(NothingKnown(exposure.Props.YearBuilt, exposure.Props.StructureType))
            {
              age_band = 0;
              structure = 0;
            }

            // Rows come back ordered by event then cover, so all rows for one event are
            // contiguous; the reader loop below depends on that.
            var query = "select d.cover, " +
                        " d.event_id, damage, claims " +
                        "from " + conn.MakeMultipartIdentifier(Countries.ModelDb["nz"], damageTable) + " d " +
                        " join " + conn.MakeMultipartIdentifier(Countries.ModelDb["nz"], claimsTable) + " c " +
                        " on d." + eventLookupCol + " = c." + eventLookupCol +
                        " and d.event_id = c.event_id and d.cover = c.cover " +
                        " where d." + eventLookupCol + " = " + eventLookupKey +
                        " and age_id = " + age_band +
                        " and structure_type = " + structure +
                        " order by c.event_id, c.cover";

            // A negative year with a known structure type replaces the query. Damage becomes a
            // weighted sum across age bands for that structure, grouped per event and cover.
            if (StructureKnownAgeUnknown(exposure.Props.YearBuilt, exposure.Props.StructureType))
            {
                query = "select d.cover, " +
                        " d.event_id,";

                // Here structure is always one of 1, 31, 32, 33 or 34 from DefinedStructureType,
                // so one case applies. Each case's weights add up to one; type 34 uses age band 4
                // alone, matching AgeBand.
                switch (structure)
                {
                    case 1:
                        query += "Sum (Case  when[age_id] = 1 then 0.52 *[damage] when[age_id] = 2 then 0.226666667 *[damage] when[age_id] = 3 then 0.253333333 *[damage] end) as [damage]";
                        break;

                    case 31:
                        query += "Sum (Case  when[age_id] = 1 then 0.6 *[damage] when[age_id] = 2 then 0.4 *[damage] end) as [damage]";
                        break;

                    case 32:
                    case 33:
                        query += "Sum (Case  when[age_id] = 1 then 0.636363636 *[damage] when[age_id] = 2 then 0.363636364 *[damage] end) as [damage]";
                        break;

                    case 34:
                        query += "Sum (Case  when[age_id] = 4 then [damage] end) as [damage]";
                        break;
                }

                // claims is in the GROUP BY because it is not aggregated; the join supplies one
                // claims value per event and cover.
                query += ", claims " +
                        "from " + conn.MakeMultipartIdentifier(Countries.ModelDb["nz"], damageTable) + " d " +
                        " join " + conn.MakeMultipartIdentifier(Countries.ModelDb["nz"], claimsTable) + " c " +
                        " on d." + eventLookupCol + " = c." + eventLookupCol +
                        " and d.event_id = c.event_id and d.cover = c.cover " +
                        " where d." + eventLookupCol + " = " + eventLookupKey +
                        " and structure_type = " + structure +
                        " group by d.event_id, d.cover, claims order by d.event_id, d.cover";
            }

            // The -1 starting value makes the first row open a new event record.
            var lastEventId = -1;
            var evResults = new EventQuakeHazard();
            using (var command = conn.GetCommand(query))
            {
                command.CommandTimeout = LongNonQueryTimeout;
                using (var rd = command.ExecuteReader())
                    while (rd.Read())
                    {
                        var eventId = Convert.ToInt32(rd["event_id"]);
                        var cover = (EnumCover) Convert.ToInt32(rd["cover"]);
                        // A new EventQuakeHazard is started whenever the event id changes. Later
                        // rows for the same event add one cover each to the current record.
                        if (eventId != lastEventId)
                        {
                            evResults = new EventQuakeHazard
                                {
                                    EventId = Convert.ToInt32(rd["event_id"]),
                                    Damage = new Dictionary<EnumCover, float>(),
                                    Claims = new Dictionary<EnumCover, float>(),
                                    LiquefactionPotential = liquefactionPotential,
                                    CellIdId = cellIdId
                                };
                            results.Add(evResults);
                            lastEventId = eventId;
                        }
                        var damageValue = Convert.ToSingle(rd["damage"]);
                        // Dictionary.Add throws ArgumentException if the same cover appears twice
                        // for one event.
                        evResults.Damage.Add(cover, damageValue);
                        var claimsValue = Convert.ToSingle(rd["claims"]);
                        evResults.Claims.Add(cover, claimsValue);
                    }
            }
            // An empty result means the key matched no hazard rows; the exposure is only logged
            // here and sampling just receives an empty list.
            if (results.Count == 0)
            {
                Logger.Info(" Exposure returned no hazard lookup. Possible invalid region. Exposure file line = " + exposure.OriginFileLine + ", bestRes = " + exposure.BestRes + ", latlong = " + exposure.Latitude + ", " + exposure.Longitude + ", postcode = " + exposure.MedId + ", cresta = " + exposure.ZoneId);
                HasLogWarnings = true;
            }
            return results;
        }

        /// <summary>
        /// yearBuilt &lt; 0 is false for a null year, so a missing year does not count as unknown
        /// in this check or in NothingKnown.
        /// </summary>
        static bool StructureKnownAgeUnknown(int? yearBuilt, int? structureType)
        {
            return yearBuilt < 0 && structureType != 0;
        }

        static bool NothingKnown(int? yearBuilt, int? structureType)
        {
            return yearBuilt < 0 && structureType == 0;
        }

        /// <summary>
        /// Types 1 and 31 to 34 pass through unchanged; any other value, including null and 0,
        /// becomes type 1.
        /// </summary>
        static int DefinedStructureType(int? structureType)
        {
            switch (structureType)
            {
                case 1: return (int)structureType;
                case 31: return (int)structureType;
                case 32: return (int)structureType;
                case 33: return (int)structureType;
                case 34: return (int)structureType;
                default: return 1;  // Unknown
            }
        }

        /// <summary>
        /// Type 34 is always band 4. Otherwise 1980 or later gives band 1 and 1960 to 1979 gives
        /// band 2. Earlier or null years give band 2 for types 31 to 33 and band 3 for the rest.
        /// </summary>
        static int AgeBand(int? yearBuilt, int? structureType)
        {
            if (structureType == 34) return 4;
            if (yearBuilt >= 1980) return 1;
            if (yearBuilt >= 1960) return 2;
            switch (structureType)
            {
                case 31: return 2;
                case 32: return 2;
                case 33: return 2;
                default: return 3;
            }
        }

        private AddressIdProps RetrieveAddressIdProps(ConduitBase conn, UniExposure exposure)
        {
            var query = " select cell_id_id, liquefaction_index from "
                        + conn.MakeMultipartIdentifier(Countries.ModelDb["nz"], "rf_address")
                        + " where address_id = " + exposure.AddressId;
            // With no matching row both fields stay zero; with several rows the last one read
            // wins.
            var addressIdProps = new AddressIdProps();
            using (var command = conn.GetCommand(query))
            using (var rd = command.ExecuteReader())
                while (rd.Read())
                {
                    addressIdProps.CellIdId = Convert.ToInt32(rd["cell_id_id"]);
                    addressIdProps.LiquefactionPotential = Convert.ToByte(rd["liquefaction_index"]);
                }
            return addressIdProps;
        }

        public static void SetModelled(ConduitBase dbConn, DbTransaction trans, string exposureTableName, byte mask)
        {
            // Sets the given mask bits in modelled for New Zealand rows with lob_id 1, inside the
            // caller's transaction, without clearing bits already set.
            var sql = "UPDATE " + exposureTableName + " SET " +
                      " modelled = modelled | " + mask + " where country_code = 'nz' and lob_id = 1"; // Earthquake peril is virtual there is not peril_id column on the historical exposure.

            using (var cmdSetModelled = dbConn.GetCommand(trans, sql))
            {
                cmdSetModelled.CommandTimeout =LongNonQueryTimeout;
                cmdSetModelled.ExecuteNonQuery();
            }
        }
    }
}
