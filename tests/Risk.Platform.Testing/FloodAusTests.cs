using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ProtoBuf;
using Risk.Platform.DbAccess.Calculators;
using Risk.Platform.DbAccess.Calculators.Host;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;
using Xunit;

namespace Risk.Platform.Testing
{
	public class FloodAusTests
	{
		// catchment 1: event 1 is its 100-year flood, event 2 its 10000-year flood; catchment 2: event 3, a 20-year flood.
		// Address A1 (catchment 1) stands 0.8 m deep in the 100-year flood and 1.6 m in the 10000-year one;
		// A3 (catchment 2) floods only from 100 years on. Postcode 2000: a quarter is band 3 (A1's depths), the rest dry.
		// Local file: P1 (A1's depths) and a dry point 0.001 degrees south of it.
		private static readonly Lazy<ConduitService> World = new Lazy<ConduitService>(() =>
		{
			// The seq column holds ln(1/ARI): ln(1/100) ≈ -4.605, ln(1/10000) ≈ -9.210 and
			// ln(1/20) ≈ -2.996. The invariant culture keeps the decimal point a dot inside the
			// SQL, whatever the machine's locale.
			var hazard = TestWorld.ModelDatabase(ModelDescriptor.FloodAUS, string.Format(CultureInfo.InvariantCulture, @"
				CREATE TABLE floodaus_info_50k (event_id INTEGER, year_num INTEGER, lelr REAL);
				INSERT INTO floodaus_info_50k VALUES (1, 10, 0), (2, 20, 0), (3, 30, 0);
				CREATE TABLE floodaus_50k (catchment_id INTEGER, event_id INTEGER, ari INTEGER, seq REAL);
				INSERT INTO floodaus_50k VALUES (1, 1, 100, {0}), (1, 2, 10000, {1}), (2, 3, 20, {2});
				CREATE TABLE rf_address (address_id TEXT, flat_number INTEGER);
				INSERT INTO rf_address VALUES ('A1', 0), ('A3', 0);
				CREATE TABLE floodaus_address_id_depths (address_id TEXT, average_recurrence_interval INTEGER, depth REAL, catchment_id INTEGER);
				INSERT INTO floodaus_address_id_depths VALUES ('A1', 100, 0.8, 1), ('A1', 10000, 1.6, 1), ('A3', 100, 0.8, 2);
				CREATE TABLE floodaus_postcode_properties (postcode INTEGER, lob_id INTEGER, catchment_id INTEGER, flood_band INTEGER, frac REAL);
				INSERT INTO floodaus_postcode_properties VALUES (2000, 1, 1, 3, 0.25), (2000, 1, 1, 1, 0.75);
				CREATE TABLE floodaus_postcode_depths (postcode INTEGER, lob_id INTEGER, catchment_id INTEGER, flood_band INTEGER,
					ari INTEGER, avg_depth REAL, stddev_depth REAL);
				INSERT INTO floodaus_postcode_depths VALUES (2000, 1, 1, 3, 100, 0.8, NULL), (2000, 1, 1, 3, 10000, 1.6, 0.2),
					(2000, 1, 1, 1, 10000, 0, NULL);",
				Math.Log(1 / 100.0), Math.Log(1 / 10000.0), Math.Log(1 / 20.0)));

			// The local flood file is a KD tree of flood points, keyed by latitude and then
			// longitude.
			var tree = new KDTree.KDTree<FloodPoint>();
			tree.AddPoint(new[] { -33.800, 151.100 }, new FloodPoint { CatchmentId = 1, Defined = true, Depths = new Dictionary<int, double> { { 100, 0.8 }, { 10000, 1.6 } } });
			// 0.001 degrees of latitude is about 111 m. "Between" at -33.8005 sits midway between
			// this dry point and P1, which is why it is expected to take half of A1's loss.
			tree.AddPoint(new[] { -33.801, 151.100 }, new FloodPoint { CatchmentId = 1, Defined = true, Depths = new Dictionary<int, double> { { 100, 0 } } });
			using (var stream = new MemoryStream())
			{
				// The bytes are protobuf-serialised first, then Snappy-compressed, then encrypted.
				// The steps stack in that order.
				Serializer.Serialize(stream, tree);
				var file = RijndaelHelper.EncryptBytes(Snappier.Snappy.CompressToArray(stream.ToArray()), "<DECRYPTION_PASSWORD>", "<DECRYPTION_SALT>");
				// This is written before the lazy value returns, so the file exists by the time
				// any test first reads World.
				File.WriteAllBytes(Path.Combine(TestWorld.HazardPath, "floodaus", "FloodAusHires_v2_4.bin"), file);
			}
			return hazard;
		});

		private const string Coverage = "origin_file_line,peril_id,cover_id,value,deductible,scale_id,limit,currency\n";
		private const string Header = "best_res,loc_id,lob_id,latitude,longitude,country_code,state,address_type,address_id,catchment_type,catchment_id,fine_type,fine_id,med_type,med_id,lrg_type,lrg_id,zone_type,zone_id,props\n";

		private static string Item(int res, string loc, string latLong, string addressId, string postcode, string props)
		{
			// Column med_type is "1" only when a postcode is given, which marks med_id as that
			// postcode. A latLong of "," leaves latitude and longitude empty. The props quotes are
			// doubled for CSV.
			return $"{res},{loc},1,{latLong},au,NSW,,{addressId},,,,,{(postcode == "" ? "" : "1")},{postcode},,,,,\"{props}\"\n";
		}

		private static Dictionary<(string Item, int Event), List<double>> Run(string items, bool individualRiskMode, int numSamples, bool extraCosts = true)
		{
			// Every item ends in a newline, so the split leaves one empty tail: three items give
			// four pieces and a count of 3.
			var count = items.Split('\n').Length - 1;
			// Coverage line i belongs to the i-th item through origin_file_line, and every item
			// gets 500,000 AUD of cover 1.
			var coverages = string.Concat(Enumerable.Range(1, count).Select(i => $"{i},,1,500000,,1,,AUD\n"));
			var parameters = TestWorld.Parameters(EnumPeril.RiverineFlood, individualRiskMode, numSamples);
			parameters.AddExtraCosts = extraCosts;
			// Rows are ordered by Sidx so that a list position follows the sample index.
			return TestWorld.RunOasis(World.Value, TestWorld.OasisItems(Header + items, Coverage + coverages), parameters)
				.GroupBy(r => (r.ItemId, r.EventId)).ToDictionary(g => g.Key, g => g.OrderBy(r => r.Sidx).Select(r => r.Loss).ToList());
		}

		[Fact]
		public void MeanLossesOfAddressPostcodeAndLatLongItems()
		{
			var losses = Run(
				Item(0, "A1", ",", "A1", "", "{}") +
				Item(0, "A1raised", ",", "A1", "", "{\"\"FloorHeight\"\":1.0}") +
				Item(0, "A1type3", ",", "A1", "", "{\"\"BuildingTypeId\"\":3}") +
				Item(0, "A3", ",", "A3", "", "{}") +
				Item(1, "P2000", ",", "", "2000", "{}") +
				Item(7, "Point", "-33.8,151.1", "", "", "{}") +
				Item(7, "Between", "-33.8005,151.1", "", "", "{}") +
				Item(7, "Far", "-33.9,151.1", "", "", "{}"), false, 1);
			// A missing key means no loss row was written for that item and event, so it reads as
			// 0.
			double Loss(string item, int eventId) => losses.TryGetValue((item, eventId), out var l) ? l.Single() : 0;

			// deeper flood, larger loss: 0.5 m and 1.3 m above the default 0.3 m floor
			Assert.True(Loss("A1", 1) > 0);
			Assert.True(Loss("A1", 2) > Loss("A1", 1));
			// a raised floor (or building type 3, whose floor defaults to 1.0 m): smaller loss, none when the water stays below it
			Assert.Equal(0, Loss("A1raised", 1));
			// In the 1.6 m flood a 1.0 m floor leaves 0.6 m of water above it: some loss, but at
			// least 1 less than at the default floor.
			Assert.InRange(Loss("A1raised", 2), 1, Loss("A1", 2) - 1);
			Assert.Equal(Loss("A1raised", 2), Loss("A1type3", 2));
			// not flooded by its catchment's event, or no flood point within 100 m: no loss
			Assert.DoesNotContain(losses.Keys, k => k.Item == "A3" || k.Item == "Far");
			foreach (var eventId in new[] { 1, 2 })
			{
				// the postcode's flooded quarter, the exact flood point, and halfway to a dry point
				Assert.Equal(0.25 * Loss("A1", eventId), Loss("P2000", eventId), 1.0);
				Assert.Equal(Loss("A1", eventId), Loss("Point", eventId), 1.0);
				Assert.Equal(0.5 * Loss("A1", eventId), Loss("Between", eventId), 1.0);
			}

			// extra costs are on by default: without them the loss is smaller
			var noExtra = Run(Item(0, "A1", ",", "A1", "", "{}"), false, 1, false);
			// Extra costs scale the loss by 1.1. For example, 11,000 with them is 10,000 without.
			Assert.Equal(Loss("A1", 2) / 1.1, noExtra[("A1", 2)].Single(), 1.0);
		}

		[Fact]
		public void IndividualRiskModeDrawsOneBandByItsFraction()
		{
			// With a 0.25 chance per sample, 400 samples give an expected 100 postcode rows, with
			// a standard deviation of √(400·0.25·0.75) ≈ 8.7. So 70–130 is about ±3.5 standard
			// deviations.
			const int samples = 400;
			var losses = Run(Item(0, "A1", ",", "A1", "", "{}") + Item(1, "P2000", ",", "", "2000", "{}"), true, samples);

			// the address lies wholly in its band: every sample takes its loss
			var addressLoss = losses[("A1", 2)];
			Assert.Equal(samples, addressLoss.Count);
			// Every sample gets the same loss: the address draws no spread in depth here.
			Assert.All(addressLoss, l => Assert.Equal(addressLoss[0], l));
			// the postcode draws its flooded quarter in about a quarter of the samples, with the full band's loss
			var postcodeLoss = losses[("P2000", 2)];
			Assert.InRange(postcodeLoss.Count, 70, 130);
			Assert.All(postcodeLoss, l => Assert.Equal(addressLoss[0], l));
		}
	}
}
