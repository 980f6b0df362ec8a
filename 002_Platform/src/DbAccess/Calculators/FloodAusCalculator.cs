/*
 * Estimates Australian riverine flood losses for each exposure and marks which exposure rows the
 * flood model covers. For each exposure, a set of DepthInfo entries is built from its best
 * resolution: a lat/long uses the nearest KD-tree points with inverse-distance weights, an address
 * uses a database query, and a postcode, Cresta or ICA zone uses cached band tables. Each entry's
 * depths per average recurrence interval (ARI) are then interpolated on a log scale for every
 * event in its catchment. The resulting per-event depth fractions go to the injected damage
 * sampler. Static lookups load lazily once per process, and SetModelled ORs a bit mask into rows
 * that the flood data covers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using ProtoBuf;
using Risk.Platform.Data;
using Risk.Platform.DbAccess.Accessors;
using Risk.Platform.DbAccess.Calculators.Host;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;
using Snappy;

namespace Risk.Platform.DbAccess.Calculators
{
	/// <summary>
	/// Only the calculation hooks are overridden here. Connection handling, status, counters and
	/// the AusGeoPostcode mapping come from UniLossCalculatorBase.
	/// </summary>
	internal class FloodAusCalculator : UniLossCalculatorBase
	{
		/// <summary>
		/// Maps catchment id to its events, in event id then ARI order, as loaded by
		/// LoadFloodEventLookup. Like every Lazy here, it uses the default thread-safe mode, so the
		/// loader runs at most once even when calculations run in parallel.
		/// </summary>
		private static readonly Lazy<Dictionary<int, List<FloodEventCharacteristics>>> FloodEvents =
			new Lazy<Dictionary<int, List<FloodEventCharacteristics>>>(
				() => LoadFloodEventLookup(Countries.PerilsDependentDatabaseConduits[ModelDescriptor.FloodAUS].GetConduit()));


		/// <summary>
		/// Maps postcode number to line of business to the DepthInfo entries for each (catchment,
		/// flood band) pair. The Cresta and ICA zone lookups below are built the same way,
		/// differing only in the column and table prefix.
		/// </summary>
		private static readonly Lazy<Dictionary<int, Dictionary<EnumLineOfBusiness, List<DepthInfo>>>>
			PostcodeBandFractions =
				new Lazy<Dictionary<int, Dictionary<EnumLineOfBusiness, List<DepthInfo>>>>(
					() =>
						LoadRegionBandFractions(
							Countries.PerilsDependentDatabaseConduits[ModelDescriptor.FloodAUS].GetConduit(), "postcode"));


		private static readonly Lazy<Dictionary<int, Dictionary<EnumLineOfBusiness, List<DepthInfo>>>>
			CrestaBandFractions =
				new Lazy<Dictionary<int, Dictionary<EnumLineOfBusiness, List<DepthInfo>>>>(
					() =>
						LoadRegionBandFractions(
							Countries.PerilsDependentDatabaseConduits[ModelDescriptor.FloodAUS].GetConduit(), "cresta"));

		private static readonly Lazy<Dictionary<int, Dictionary<EnumLineOfBusiness, List<DepthInfo>>>>
			IcaZoneBandFractions =
				new Lazy<Dictionary<int, Dictionary<EnumLineOfBusiness, List<DepthInfo>>>>(
					() =>
						LoadRegionBandFractions(
							Countries.PerilsDependentDatabaseConduits[ModelDescriptor.FloodAUS].GetConduit(), "ica_zone"));


		/// <summary>
		/// KD-tree of modelled points, each carrying its ARI-to-depth map, catchment id and Defined
		/// flag. It is read from the local binary file on first use.
		/// </summary>
		private static readonly Lazy<KDTree.KDTree<FloodPoint>> FloodPointsTree =
			new Lazy<KDTree.KDTree<FloodPoint>>(LoadFloodAddressLookup);

		/// <summary>
		/// Evaluated once per process. InitCalculation and SetModelled both depend on its result
		/// before any local file is read.
		/// </summary>
		private static readonly Lazy<bool> HaveLocalFiles =
			new Lazy<bool>(() => VerifyLocalStore(EnumPeril.RiverineFlood, "au"));

		/// <summary>
		/// Maps event id to the year_num column of floodaus_info_50k. The damage sampler reads it
		/// through YearLookup.
		/// </summary>
		private static readonly Lazy<Dictionary<int, int>> EventToYear =
			new Lazy<Dictionary<int, int>>(
				() =>
					LoadEventProperty<int>(Countries.PerilsDependentDatabaseConduits[ModelDescriptor.FloodAUS].GetConduit(),
						Countries.ModelDbName(EnumPeril.RiverineFlood, "au"),
						"floodaus_info_50k", "year_num"));

		/// <summary>
		/// Maps event id to the lelr column of the same table. The damage sampler reads it through
		/// LelrLookup.
		/// </summary>
		private static readonly Lazy<Dictionary<int, float>> EventToLelr =
			new Lazy<Dictionary<int, float>>(
				() =>
					LoadEventProperty<float>(Countries.PerilsDependentDatabaseConduits[ModelDescriptor.FloodAUS].GetConduit(),
						Countries.ModelDbName(EnumPeril.RiverineFlood, "au"),
						"floodaus_info_50k", "lelr"));

		/// <summary>
		/// Steps from an ARI to the next more frequent (smaller) ARI. For example, for a base ARI
		/// of 100, InterpolatedDepth pairs the 100-year depth with the 50-year depth.
		/// </summary>
		private static readonly Dictionary<int, int> NextAri = new Dictionary<int, int>
		{
			{10000, 100},
			{100, 50},
			{50, 20},
			{20, 5}
		};

		/// <summary>
		/// Steps from an ARI to the next rarer (larger) ARI. It is used when an event's base ARI
		/// has no depth at the location.
		/// </summary>
		private static readonly Dictionary<int, int> PrevAri = new Dictionary<int, int>
		{
			{10000, 50000},
			{100, 10000},
			{50, 100},
			{20, 50}
		};



		/// <summary>
		/// Holds the natural log of the annual exceedance probability 1/ARI for each ARI. This is
		/// the x axis that InterpolatedDepth interpolates along.
		/// </summary>
		private static readonly Dictionary<int, double> LogAri = new Dictionary<int, double>
		{
			{10000, Math.Log(1/10000.0)},
			{100, Math.Log(1/100.0)},
			{50, Math.Log(1/50.0)},
			{20, Math.Log(1/20.0)},
			{5, Math.Log(1/5.0)}
		};


		/// <summary>
		/// Receives every EventDepthHazard built by RetrieveDepths and turns it into losses.
		/// </summary>
		private readonly DamageBase<EventDepthHazard> _damage;
		private const double ExactMatchDistance = 10; // metres from event point
		private const double DiscardDistance = 100; // metres from event point

		/// <summary>
		/// The damage object is given the year and LELR lookups here, so it can resolve per-event
		/// properties without a database connection of its own.
		/// </summary>
		public FloodAusCalculator(ConduitService conduitService, IExposureLoader loader, LossCalculationSpec spec, DamageBase<EventDepthHazard> damage)
			: base(conduitService, loader, spec)
		{
			_damage = damage;
			_damage.YearNumLookup = YearLookup;
			_damage.LelrLookup = LelrLookup;
			ModelVersionInfo = "Northwind Modelling " + ModelName + " v3.1 (" + EventSetParams.DescriptorId + ")";
		}

		/// <summary>
		/// Throws KeyNotFoundException for an event id that is not in floodaus_info_50k.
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
		/// Status is set before Value is read, because the first read runs VerifyLocalStore and can
		/// take a long time. Later calls return the cached result at once.
		/// </summary>
		protected override bool InitCalculation()
		{
			Status = "First run setup of local files. This may take a few minutes.";
			return HaveLocalFiles.Value;
		}


		/// <summary>
		/// Interlocked is used on the shared no-event counter because this method may run on
		/// several threads at once. The conduit opened here is closed in the finally block, even if
		/// sampling throws.
		/// </summary>
		protected override void CalculateLosses(IEnumerable<UniExposure> exposures, UniLossBuffer losses)
		{
            var conduit = Conduit.GetConduit();

			try
			{
				foreach (var exposure in exposures)
				{
	                // ToList materialises the events so they can be counted before sampling.
	                var events = RetrieveDepths(conduit, exposure).ToList();

	                 if (events.Count == 0)
	                {
	                    Interlocked.Increment(ref TotalRowsWithNoEvent);
	                    continue;
	                }

	                foreach (EventDepthHazard eventHazard in events)
					{
	                    _damage.Sample(eventHazard, exposure, losses, Parameters);
					}
				}
			}
			finally
			{
				conduit.Close();
			}
        }


		/// <summary>
		/// Unlike CalculateLosses, an exposure with no events is not skipped here. The loop then
		/// runs zero times, calculated stays false, and the location is counted as skipped as well
		/// as counted in TotalRowsWithNoEvent.
		/// </summary>
		protected override void CalculateLossesForHost(IEnumerable<UniExposure> exposures, List<Host.LocationLosses> losses)
		{
            var conduit = Conduit.GetConduit();
			try
			{
	            foreach (var exposure in exposures)
	            {
	                var events = RetrieveDepths(conduit, exposure).ToList();

	                if (events.Count == 0)
	                {
	                    Interlocked.Increment(ref TotalRowsWithNoEvent);
	                }
	                bool calculated = false;

	                foreach (EventDepthHazard eventHazard in events)
	                {
	                    // The non-short-circuit | makes sure SampleForHost is called for every
	                    // event, even after an earlier event has already returned true.
	                    calculated = _damage.SampleForHost(eventHazard, exposure, losses, Parameters) | calculated;
	                }
	                if (calculated)
	                {
	                    Interlocked.Increment(ref Host.HostCalculatorBase.CalcProgress[ModelDescriptor.FloodAUS].ProcessedLocations);
	                }
	                else
	                {
	                    Interlocked.Increment(ref Host.HostCalculatorBase.CalcProgress[ModelDescriptor.FloodAUS].SkippedLocations);
	                }
	            }
			}
			finally
			{
				conduit.Close();
			}
		}


		/// <summary>
		/// Merges the events of all the location's depth entries into one EventDepthHazard per
		/// event id, with one DepthFraction per contributing entry. An entry with null Depths or
		/// catchment 0 adds nothing. A catchment missing from FloodEvents throws
		/// KeyNotFoundException.
		/// </summary>
		private IEnumerable<EventDepthHazard> RetrieveDepths(ConduitBase conn, UniExposure exposure)
		{
			var floodEvents = new List<EventDepthHazard>();
			var locDepthInfos = RetrieveLocationDepthInfo(conn, exposure);
			foreach (var locDepthInfo in locDepthInfos.Where(i => i.Depths != null))
			{
				if (locDepthInfo.CatchmentId == 0)
				{
					continue;
				}

				// The flag is per depth entry and resets after any positive depth. If events run
				// 0, 0, 1.2, 0 in order, the first gets a zero fraction, the second gets none, the
				// third gets 1.2 and the fourth gets zero. Events left with no fraction stay in
				// the list with an empty DepthFractions.
				var dry = false;

				foreach (var floodEvent in FloodEvents.Value[locDepthInfo.CatchmentId])
				{
					// This is a linear search over all events gathered so far, so each catchment's
					// event list costs a scan per event.
					EventDepthHazard currentEvent = floodEvents.SingleOrDefault(ed => ed.EventId == floodEvent.EventId);
					if (currentEvent == null)
					{
						currentEvent = new EventDepthHazard
						{
							EventId = floodEvent.EventId,
							DepthFractions = new List<DepthFraction>()
						};
						floodEvents.Add(currentEvent);
					}

					// A negative interpolated depth matches neither branch below, so it adds no
					// fraction for this entry.
					double meanDepth = InterpolatedDepth(floodEvent, locDepthInfo.Depths);
					if (meanDepth > 0)
					{
						currentEvent.DepthFractions.Add(new DepthFraction {Fraction = locDepthInfo.Fraction, Depth = meanDepth});
						dry = false;
					}

					if (meanDepth == 0 && !dry) // Only want to add a single "zero" depth fraction.  We don't need one for each FloodAus depth event
					{
						dry = true;
						currentEvent.DepthFractions.Add(new DepthFraction {Fraction = locDepthInfo.Fraction, Depth = 0});
					}
				}
			}
			return floodEvents;
		}

		/// <summary>
		/// Works on a copy and walks NextAri's keys. It returns at the first key whose depth is
		/// zero. At the first missing key, it adds a zero depth and returns. For example, {10000:
		/// 3, 100: 1.5} gains {50: 0}.
		/// </summary>
		private Dictionary<int, Depth> ModifyDepths(Dictionary<int, Depth> depths)
		{
			var modDepths = depths.ToDictionary(depth => depth.Key, depth => depth.Value);
			foreach (var pair in NextAri)
			{
				if (modDepths.ContainsKey(pair.Key) && modDepths[pair.Key].Mean == 0)
				{
					return modDepths;
				}

				if (!modDepths.ContainsKey(pair.Key))
				{
					modDepths.Add(pair.Key, new Depth { Mean = 0, StdDev = 0 });
					return modDepths;
				}
			}
			return modDepths;
		}

		/// <summary>
		/// Fits a straight line through two (log 1/ARI, depth) points and evaluates it at the
		/// event's Sequence, which lies on the same log axis. The base ARI must be a key of
		/// NextAri, and of PrevAri when absent from depths, or the lookups throw
		/// KeyNotFoundException.
		/// </summary>
		private static double InterpolatedDepth(FloodEventCharacteristics floodEvent,
			IReadOnlyDictionary<int, Depth> depths)
		{
			double d1;
			double d2;
			int ari1;
			int ari2;
			// If the base ARI has a depth, the line runs from it to the next more frequent ARI. A
			// missing depth at that ARI counts as 0.
			if (depths.ContainsKey(floodEvent.BaseAri))
			{
				d1 = depths[floodEvent.BaseAri].Mean;
				d2 = 0;
				var nextAri = NextAri[floodEvent.BaseAri];
				if (depths.ContainsKey(nextAri))
				{
					d2 = depths[nextAri].Mean;
				}
				ari1 = floodEvent.BaseAri;
				ari2 = NextAri[floodEvent.BaseAri];
			}
			else
			{
				d2 = 0;
				if (depths.ContainsKey(PrevAri[floodEvent.BaseAri]))
				{
					d1 = depths[PrevAri[floodEvent.BaseAri]].Mean;
				}
				else
				{
					return 0;
				}
				ari1 = PrevAri[floodEvent.BaseAri];
				ari2 = floodEvent.BaseAri;
			}
			// For example, take base 100 with depths 100→2.0 and 50→1.0. Then x1=ln(0.01)≈-4.605
			// and x2=ln(0.02)≈-3.912, which gives a gradient of about -1.443. A Sequence of
			// ln(1/70)≈-4.248 then yields about 2.0-1.443×0.357≈1.49.
			var grad = (d1 - d2)/(LogAri[ari1] - LogAri[ari2]);
			// This is the line's y-intercept, d1 - grad·x1, rearranged into a single fraction.
			var intercept = (d1*LogAri[ari2] - d2*LogAri[ari1])/(LogAri[ari2] - LogAri[ari1]);
			return grad*floodEvent.Sequence + intercept;
		}

		/// <summary>
		/// Dispatches on the exposure's best resolution. The region cases return the cached list
		/// itself rather than a copy, so callers must only read it. A missing region or line of
		/// business yields an empty list, which leaves the exposure with no events.
		/// </summary>
		private IEnumerable<DepthInfo> RetrieveLocationDepthInfo(ConduitBase conn, UniExposure exposure)
		{
			var resolution = exposure.BestRes;
			switch (resolution)
			{
				case EnumResolution.LatLong:
					return DepthInfoForLatLong(exposure.Latitude.Value, exposure.Longitude.Value);
				case EnumResolution.Address:
					return new List<DepthInfo> { DepthInfoForAddressId(conn, exposure.AddressId) };
				case EnumResolution.Postcode:
                    // A result of 0 is logged as unknown but still looked up. It normally finds
                    // nothing and falls through to the empty list.
                    var postcodeNumber = AusGeoPostcode(exposure.MedId.Value);
                    if (postcodeNumber == 0)
                    {
                        Logger.Error("Trying to use an unknown postcode in FLoodAUS: " + exposure.MedId.Value + " Origin file line: "+exposure.OriginFileLine);
                    }
                    if (PostcodeBandFractions.Value.ContainsKey(postcodeNumber) &&
                        PostcodeBandFractions.Value[postcodeNumber].ContainsKey(exposure.LobId))
                    {
                        return PostcodeBandFractions.Value[postcodeNumber][exposure.LobId];
					}
					return new List<DepthInfo>();
				case EnumResolution.Cresta:
					int cresta = exposure.ZoneId.Value;
					if (CrestaBandFractions.Value.ContainsKey(cresta) && CrestaBandFractions.Value[cresta].ContainsKey(exposure.LobId))
					{
                        return CrestaBandFractions.Value[cresta][exposure.LobId];
					}
                    return new List<DepthInfo>();
                case EnumResolution.IcaZone:
					int icaZone = exposure.LrgId.Value;
					if (IcaZoneBandFractions.Value.ContainsKey(icaZone) && IcaZoneBandFractions.Value[icaZone].ContainsKey(exposure.LobId))
					{
                        return IcaZoneBandFractions.Value[icaZone][exposure.LobId];
					}
                    return new List<DepthInfo>();
                // Any other resolution cannot be modelled and throws.
                default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Takes up to 10 tree points within DiscardDistance. A point closer than
		/// ExactMatchDistance is returned alone with fraction 1, ignoring any points gathered
		/// before it. Otherwise the fractions are weighted by inverse squared distance and sum to
		/// 1. No points gives an empty list.
		/// </summary>
		private static IEnumerable<DepthInfo> DepthInfoForLatLong(double latitude, double longitude)
		{
			var depthInfos = new List<DepthInfo>();
			var distances = new List<double>();
			var points = FloodPointsTree.Value.NearestNeighbors(new[] { latitude, longitude }, new KDTree.SphericalDistanceFunctions(), 10, DiscardDistance);
			while (points.MoveNext())
			{
				Dictionary<int, Depth> depths = null;
				if (points.Current.Depths != null)
				{
					// Tree points store only a mean depth per ARI, so StdDev stays at its default.
					depths = points.Current.Depths.ToDictionary(t => t.Key, t => new Depth { Mean = t.Value });
				}

				var depthInfo = new DepthInfo
				{
					CatchmentId = points.Current.CatchmentId,
					Fraction = 1,
					Depths = depths,
					FloodBand = ToFloodBand(depths),
					Defined = points.Current.Defined
				};
				if (points.CurrentDistance < ExactMatchDistance)
				{
					return new List<DepthInfo> { depthInfo };
				}
				if (points.CurrentDistance <= DiscardDistance)
				{
					depthInfos.Add(depthInfo);
					distances.Add(points.CurrentDistance);
				}
			}
			// For example, distances of 20 m and 40 m give weights of 1/400 and 1/1600, so the
			// fractions are 0.8 and 0.2. A zero distance never reaches here, because anything
			// under 10 m has already returned.
			var invDistances = distances.Select(d => 1 / (d * d)).ToList();
			var sumInvDistance = invDistances.Sum();
			var index = 0;
			foreach (var depthInfo in depthInfos)
			{
				depthInfo.Fraction = invDistances[index] / sumInvDistance;
				index++;
			}
			return depthInfos;
		}

		/// <summary>
		/// A location is in scope when any of its up to 10 neighbours within DiscardDistance is
		/// marked Defined.
		/// </summary>
		private static bool InScopeForLatLong(double latitude, double longitude)
		{
			var points = FloodPointsTree.Value.NearestNeighbors(new[] { latitude, longitude }, new KDTree.SphericalDistanceFunctions(),
				10, DiscardDistance);
			while (points.MoveNext())
			{
				if (points.Current.Defined)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Reads one row per ARI for the address, restricted to rows with flat_number 0. With no
		/// rows, Depths stays null and CatchmentId stays 0, so RetrieveDepths ignores the entry. A
		/// repeated ARI would make Dictionary.Add throw.
		/// </summary>
		private static DepthInfo DepthInfoForAddressId(ConduitBase conn, string addressId)
		{
			var sql = @" SELECT average_recurrence_interval, depth, catchment_id
							FROM " + conn.MakeMultipartIdentifier(Countries.ModelDb["au"],
                "floodaus_address_id_depths") +
				@" h 
							INNER JOIN " + conn.MakeMultipartIdentifier(Countries.ModelDb["au"], "rf_address") + @" a ON h.address_id=a.address_id 
							WHERE h.address_id = @addressId AND a.flat_number = 0 
							ORDER BY average_recurrence_interval ";

			var depthInfo = new DepthInfo {Fraction = 1};

			using (var cmd = conn.GetCommand(sql))
			{
				var parameter = cmd.CreateParameter();
				parameter.ParameterName = "@addressId";
				parameter.Value = addressId;
				parameter.DbType = DbType.String;
				cmd.Parameters.Add(parameter);
				using (var reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						if (depthInfo.Depths == null)
						{
							depthInfo.Depths = new Dictionary<int, Depth>();
						}
						depthInfo.Depths.Add(Convert.ToInt32(reader["average_recurrence_interval"]), new Depth { Mean = Convert.ToDouble(reader["depth"]) });
						// Every row sets the catchment, so the value from the last row read is the
						// one kept.
						depthInfo.CatchmentId = Convert.ToInt32(reader["catchment_id"]);
					}
				}
			}
			depthInfo.FloodBand = ToFloodBand(depthInfo.Depths);
			return depthInfo;
		}

		/// <summary>
		/// Picks the band from the most frequent ARI present: 20→5, 50→4, 100→3, 200→2, and null→1.
		/// For example, {10000, 100} gives 3. A non-null map with none of these keys, including an
		/// empty one, throws ArgumentException.
		/// </summary>
		private static int ToFloodBand(IDictionary<int, Depth> depthDict)
		{
			if (depthDict == null)
			{
				return 1;
			}
			if (depthDict.ContainsKey(20))
			{
				return 5;
			}
			if (depthDict.ContainsKey(50))
			{
				return 4;
			}
			if (depthDict.ContainsKey(100))
			{
				return 3;
			}
			if (depthDict.ContainsKey(200))
			{
				return 2;
			}
			throw new ArgumentException("depthDict");
		}

		/// <summary>
		/// Reads the local file, decrypts it, Snappy-decompresses it and protobuf-deserialises the
		/// KD-tree. The length that DecryptBytes reports through decompressedLength is the number
		/// of bytes passed to Uncompress.
		/// </summary>
		private static KDTree.KDTree<FloodPoint> LoadFloodAddressLookup()
		{
			int decompressedLength;
			var binData = RijndaelHelper.DecryptBytes(
				File.ReadAllBytes(Path.Combine(LocalStorage.LocalBasePath, "floodaus/FloodAusHires_v2_4.bin")),
				"<DECRYPTION_PASSWORD>", "<DECRYPTION_SALT>", out decompressedLength);
			// The output buffer is sized from the uncompressed length recorded in the Snappy data.
			var outData = new byte[SnappyCodec.GetUncompressedLength(binData)];
			SnappyCodec.Uncompress(binData, 0, decompressedLength, outData, 0);

			using (var stream = new MemoryStream(outData))
			{
				return Serializer.Deserialize<KDTree.KDTree<FloodPoint>>(stream);
			}
		}

		/// <summary>
		/// Groups every row by catchment. The ORDER BY fixes the event order within each list, and
		/// RetrieveDepths' dry-run handling depends on that order.
		/// </summary>
		private static Dictionary<int, List<FloodEventCharacteristics>> LoadFloodEventLookup(ConduitBase dbConnection)
		{
			var floodEventLookup = new Dictionary<int, List<FloodEventCharacteristics>>();

			var query = "select * from " + dbConnection.MakeMultipartIdentifier(Countries.ModelDb["au"], "floodaus_50k") +
			            " order by catchment_id, event_id, ari";
			using (var cmd = dbConnection.GetCommand(query))
			{
				using (var reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						var catchment = Convert.ToInt32(reader["catchment_id"]);
						if (!floodEventLookup.ContainsKey(catchment))
						{
							floodEventLookup.Add(catchment, new List<FloodEventCharacteristics>());
						}
						var floodEvent = new FloodEventCharacteristics()
						{
							EventId = Convert.ToInt32(reader["event_id"]),
							BaseAri = Convert.ToInt32(reader["ari"]),
							Sequence = Convert.ToDouble(reader["seq"])
						};
						floodEventLookup[catchment].Add(floodEvent);
					}
				}
			}
			return floodEventLookup;
		}


		/// <summary>
		/// Lat/long rows are tested in memory against the KD-tree. Address, postcode, Cresta and
		/// ICA zone rows are matched in SQL against scope tables. Everything runs inside the
		/// caller's transaction.
		/// </summary>
		internal static void SetModelled(ConduitBase dbConn, DbTransaction trans, string exposureTableName, byte mask)
		{
			if (!HaveLocalFiles.Value)
			{
				throw new FileNotFoundException("Could not load FloodAus lookup file");
			}
			// Only Australian rows whose best resolution is lat/long are read here. The other
			// resolutions are handled by the set-based updates below.
			var sql = "select latitude, longitude, origin_file_line from " + exposureTableName + " where country_code = '" +
			          "au" + "' and best_res = " + (byte) EnumResolution.LatLong;
			var inScopeLatLongs = new DataTable("orglines");
			// The column name does not match the temp table's origin_file_line. The bulk copy has
			// no column mappings, so it maps by ordinal.
			inScopeLatLongs.Columns.Add("origin_id", typeof (int));
			using (var cmd = dbConn.GetCommand(trans, sql))
			{
				using (var reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						var latitude = Convert.ToDouble(reader["latitude"]);
						var longitude = Convert.ToDouble(reader["longitude"]);
						var uid = Convert.ToInt32(reader["origin_file_line"]);

						if (InScopeForLatLong(latitude, longitude))
						{
							inScopeLatLongs.Rows.Add(uid);
						}
					}
				}
			}
			if (inScopeLatLongs.Rows.Count > 0)
			{
				SetLatlongFloodScope(dbConn, trans, exposureTableName, inScopeLatLongs, mask);
			}
			// OR-ing the mask sets this model's bit while keeping bits already set in modelled.
			var updateScopethroughTable = "UPDATE e SET modelled = modelled | " + mask + " from " + exposureTableName +
			                               " e " +
			                               " join " +
			                               dbConn.MakeMultipartIdentifier(Countries.ModelDb["au"], "floodaus_address_id_scope") +
			                               " s on e.address_id = s.address_id collate database_default " +
			                               " where country_code = '" + "au" + "' and best_res = " +
			                               (byte) EnumResolution.Address + " and e.address_id is not null; ";
			// Exposure postcodes are first mapped through the concordance from delivery postcode
			// to postcode, then checked against the postcode scope table.
			updateScopethroughTable += "UPDATE e SET modelled = modelled | " + mask + " from " + exposureTableName +
			                           " e " +
			                           " join " +
			                           dbConn.MakeMultipartIdentifier(Countries.ModelDb["au"], "rf_postcode_concordance") +
			                           " pc on e.med_id = pc.postcode_delivery " +
			                           " join " +
			                           dbConn.MakeMultipartIdentifier(Countries.ModelDb["au"], "floodaus_postcode_scope") +
			                           " s on pc.postcode = s.postcode " +
			                           " where country_code = '" + "au" + "' and best_res = " +
			                           (byte) EnumResolution.Postcode + " and e.med_id is not null; ";
			updateScopethroughTable += "UPDATE e SET modelled = modelled | " + mask + " from " + exposureTableName +
			                           " e " +
			                           " join " +
			                           dbConn.MakeMultipartIdentifier(Countries.ModelDb["au"], "floodaus_cresta_scope") +
			                           " s on e.zone_id = s.cresta " +
			                           " where country_code = '" + "au" + "' and best_res = " +
			                           (byte) EnumResolution.Cresta + " and e.zone_id is not null; ";
			// ICA zone rows store their code in lrg_id and are matched against the Cresta scope
			// table.
			updateScopethroughTable += "UPDATE e SET modelled = modelled | " + mask + " from " + exposureTableName +
			                           " e " +
			                           " join " +
			                           dbConn.MakeMultipartIdentifier(Countries.ModelDb["au"], "floodaus_cresta_scope") +
			                           " s on e.lrg_id = s.cresta " +
			                           " where country_code = '" + "au" + "' and best_res = " +
			                           (byte) EnumResolution.IcaZone + " and e.lrg_id is not null; ";

			// All four UPDATE statements are sent as one batch with the long timeout.
			using (var cmd = dbConn.GetCommand(trans, updateScopethroughTable))
			{
				cmd.CommandTimeout = LongNonQueryTimeout;
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Creates a table named after the exposure table, bulk-loads the in-scope line numbers,
		/// ORs the mask into the matching rows and drops the table, all within the transaction. The
		/// cast means dbConn must be a SqlServerConduit, or InvalidCastException is thrown.
		/// </summary>
		private static void SetLatlongFloodScope(ConduitBase dbConn, DbTransaction trans, string exposureTableName,
			DataTable inScopeLatLongs, byte mask)
		{
			// need a table with just origin ids to join on
			// (it would be better to do the join on lat/long, but not indexable)
			var tempTable = "tempFloodScope_" + exposureTableName;
			var createProcTable = "CREATE TABLE [dbo]." + tempTable + " ([origin_file_line][int] NOT NULL)";
			using (var cmd = dbConn.GetCommand(trans, createProcTable))
			{
				cmd.ExecuteNonQuery();
			}
			using (var copier = ((SqlServerConduit) dbConn).GetBulkCopier(trans))
			{
				copier.BulkCopyTimeout = 3600; // 1 hour before timeout
				copier.DestinationTableName = tempTable;
				copier.WriteToServer(inScopeLatLongs);
				copier.Close();
			}

			var updateExposurewithInScope = "UPDATE e SET modelled = modelled | " + mask + " from " + exposureTableName +
			                                " e " +
			                                " join " + tempTable +
			                                @" s on e.origin_file_line = s.origin_file_line ";
			using (var cmd = dbConn.GetCommand(trans, updateExposurewithInScope))
			{
				cmd.CommandTimeout = LongNonQueryTimeout;
				cmd.ExecuteNonQuery();
			}
			var dropTable = "drop table dbo." + tempTable;
			using (var cmd = dbConn.GetCommand(trans, dropTable))
			{
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Builds the region → line of business → DepthInfo lookup. The rows arrive sorted so that
		/// all ARIs of one (region, line of business, catchment, band) group are consecutive.
		/// Defined is left false on these entries.
		/// </summary>
		private static Dictionary<int, Dictionary<EnumLineOfBusiness, List<DepthInfo>>> LoadRegionBandFractions(
			ConduitBase conduitBase, string colName)
		{
			var bandFractionLookup =
				new Dictionary<int, Dictionary<EnumLineOfBusiness, List<DepthInfo>>>();
			var query = "SELECT p." + colName + @",p.lob_id
					  ,p.catchment_id
					  ,p.flood_band
					  ,p.frac
					  ,ari
					  ,avg_depth
					  ,stddev_depth
				  FROM " + conduitBase.MakeMultipartIdentifier(Countries.ModelDb["au"],
                                "floodaus_" + colName + "_depths") + @" d
				  join " + conduitBase.MakeMultipartIdentifier(Countries.ModelDb["au"], "floodaus_" + colName + "_properties") + @" p
				  on d." + colName + " = p." + colName + @" and d.lob_id = p.lob_id and d.catchment_id = p.catchment_id and d.flood_band = p.flood_band
				  order by p." + colName + @", p.lob_id, p.catchment_id, p.flood_band, d.ari";
			using (var cmd = conduitBase.GetCommand(query))
			{
				using (var reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						var regionKey = Convert.ToInt32(reader[colName]);
						if (!bandFractionLookup.ContainsKey(regionKey))
						{
							bandFractionLookup.Add(regionKey, new Dictionary<EnumLineOfBusiness, List<DepthInfo>>());
						}
						var lob = (EnumLineOfBusiness) Convert.ToByte(reader["lob_id"]);
						if (!bandFractionLookup[regionKey].ContainsKey(lob))
						{
							bandFractionLookup[regionKey].Add(lob, new List<DepthInfo>());
						}
						var band = Convert.ToInt32(reader["flood_band"]);
						var catchmentId = Convert.ToInt32(reader["catchment_id"]);
						var ari = Convert.ToInt32(reader["ari"]);
						var meanDepth = Convert.ToDouble(reader["avg_depth"]);
						// A null standard deviation is stored as 0.
						var stddev = reader["stddev_depth"] != DBNull.Value ? Convert.ToDouble(reader["stddev_depth"]) : 0;

						// For example, rows for postcode 2000, catchment 7 and band 3 at ARIs 100
						// and 50 produce one entry with Depths {100: 1.2, 50: 0.4}. Its Fraction
						// comes from the first row. A repeated ARI within a group would make Add
						// throw.
						var depthInfo =
							bandFractionLookup[regionKey][lob].SingleOrDefault(
								bf => bf.FloodBand == band && bf.CatchmentId == catchmentId);
						if (depthInfo == null)
						{
							bandFractionLookup[regionKey][lob].Add(new DepthInfo
							{
								FloodBand = band,
								CatchmentId = catchmentId,
								Fraction = Convert.ToDouble(reader["frac"]),
								Depths = new Dictionary<int, Depth> {{ari, new Depth {Mean = meanDepth, StdDev = stddev}}}
							});
						}
						else
						{
							depthInfo.Depths.Add(ari, new Depth {Mean = meanDepth, StdDev = stddev});
						}
					}
				}
			}

			return bandFractionLookup;
		}
	}

	/// <summary>
	/// Describes one share of an exposure's location: its catchment, flood band, weight and depth
	/// per ARI.
	/// </summary>
	internal class DepthInfo
	{
		public int CatchmentId;
		public int FloodBand;
		/// <summary>
		/// This is the weight of this share in the location. The lat/long path normalises its
		/// shares to sum to 1, while the address path uses 1.
		/// </summary>
		public double Fraction;
		/// <summary>
		/// Keyed by ARI in years. It is null when no depth data was found, and RetrieveDepths skips
		/// such entries.
		/// </summary>
		public Dictionary<int, Depth> Depths;
		/// <summary>
		/// Set only from KD-tree points on the lat/long path.
		/// </summary>
		public bool Defined;
	}
}
