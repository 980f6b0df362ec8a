/*
 * Runs the cyclone loss calculator end to end through TestWorld's Oasis helpers on a tiny
 * hand-made hazard world, and checks the losses it writes. World builds that world on first use:
 * the shared postcode, cresta and grid-to-region mappings, the model database of per-event gusts,
 * and a one-cell grid database. Item writes one exposure line in Header's column order, and
 * ItemsPath adds one coverage per item; Run passes both to TestWorld.RunOasis and returns the loss
 * rows. The tests check how losses respond to gust strength, building vintage and region
 * fractions, and that individual-risk runs match in parallel and on one thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Risk.Platform.DbAccess.Calculators;
using Risk.Platform.DbAccess.Calculators.Host;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;
using Xunit;

namespace Risk.Platform.Testing
{
    public class CyclAusTests
    {
        // Grid: one cell around -19.26,146.82 in grid9M cell 5, which maps to wind region 21; its local gusts are 40, 55 and
        // 70 m/s in events 1 to 3 (open terrain 50, 68, 85) and 20 m/s in event 4. Postcode 4810 and cresta 7 lie 0.6 in
        // region 31 (70 m/s in event 1) and 0.4 in grid9M cell 6, region 32 (70 m/s in event 3); postcode 4000 lies in
        // region 40, which no event reaches.
        private static readonly Lazy<ConduitService> World = new Lazy<ConduitService>(() =>
        {
            // Postcode 4810 and cresta 7 each split 0.6 and 0.4 over two regions; postcode rows
            // carry lob_id 0 and cresta rows lob_id 1.
            TestWorld.Execute(TestWorld.Shared, @"
                CREATE TABLE postcode_to_tcvrg (postcode INTEGER, lob_id INTEGER, tcvrg INTEGER, frac REAL);
                INSERT INTO postcode_to_tcvrg VALUES (4810, 0, 2000031, 0.6), (4810, 0, 9000006, 0.4), (4000, 0, 40, 1);
                CREATE TABLE cresta_to_tcvrg (cresta INTEGER, lob_id INTEGER, tcvrg INTEGER, frac REAL);
                INSERT INTO cresta_to_tcvrg VALUES (7, 1, 2000031, 0.6), (7, 1, 9000006, 0.4);
                CREATE TABLE grid9M_to_wind_vrg_mapping (CellID_Actual INTEGER, grid_id INTEGER);
                INSERT INTO grid9M_to_wind_vrg_mapping VALUES (5, 21), (6, 32);");
            // Each row gives one region's open-terrain and local gust in one event; region 40 has
            // no row, so postcode 4000 never sees wind.
            var hazard = TestWorld.ModelDatabase(ModelDescriptor.CyclAUS, @"
                CREATE TABLE cyclaus_info_50k (event_id INTEGER, year_num INTEGER, lelr REAL);
                INSERT INTO cyclaus_info_50k VALUES (1, 1, 0), (2, 2, 0), (3, 3, 0), (4, 4, 0);
                CREATE TABLE cyclaus_cell_id_50k (event_id INTEGER, vrg_id INTEGER, open_max REAL, local_max REAL);
                INSERT INTO cyclaus_cell_id_50k VALUES (1, 21, 50, 40), (2, 21, 68, 55), (3, 21, 85, 70), (4, 21, 22, 20),
                    (1, 31, 80, 70), (3, 32, 80, 70);");
            // The grid database sits at a fixed path under the hazard directory and holds the one
            // cell that the items at -19.26,146.82 fall in.
            TestWorld.Execute(new ConduitService(EnumDbBrand.Sqlite, TestWorld.ConnectionString(Path.Combine(TestWorld.HazardPath, "cyclaus", "cyclaus3grid.s3db"))), @"
                CREATE TABLE grid (cellid TEXT, latitude REAL, longitude REAL, vrg_id INTEGER);
                INSERT INTO grid VALUES ('0000000000000001', -19.26, 146.82, 9000005);");
            // Lazy runs this set-up once, on the first World.Value, so every test in the class
            // shares the same world.
            return hazard;
        });

        private const string Header = "best_res,loc_id,lob_id,latitude,longitude,country_code,state,address_type,address_id,catchment_type,catchment_id,fine_type,fine_id,med_type,med_id,lrg_type,lrg_id,zone_type,zone_id,props\n";

        // a residential item at a lat/long ("lat,long"), a postcode or a cresta zone; props in JSON with ' for "
        private static string Item(string loc, string latLong, string postcode, string cresta, string props)
        {
            // best_res is 7 for a lat/long, else 1 for a postcode, else 2 for a cresta, and ","
            // stands for no coordinates; Item("pc", ",", "4810", "", p) starts 1,pc,1,,,au,QLD
            // with empty latitude and longitude.
            var res = latLong != "," ? 7 : postcode != "" ? 1 : 2;
            // A postcode goes in med_id with med_type 1 and a cresta in zone_id with zone_type 2;
            // props become one quoted CSV field, with each ' turned into a doubled quote.
            return $"{res},{loc},1,{latLong},au,QLD,,,,,,,{(postcode == "" ? "" : "1")},{postcode},,,{(cresta == "" ? "" : "2")},{cresta},\"{props.Replace("'", "\"\"")}\"\n";
        }

        private static string ItemsPath(string items)
        {
            // Every item ends in a newline, so the split yields one piece more than there are
            // items: three items give four pieces and a count of 3. Coverage i points at item line
            // i through origin_file_line and insures 100000 AUD under cover 1.
            var count = items.Split('\n').Length - 1;
            return TestWorld.OasisItems(Header + items, "origin_file_line,peril_id,cover_id,value,deductible,scale_id,limit,currency\n" +
                string.Concat(Enumerable.Range(1, count).Select(i => $"{i},,1,100000,,1,,AUD\n")));
        }

        private static List<(int EventId, string ItemId, int Sidx, double Loss)> Run(string items, bool individualRiskMode, int numSamples)
        {
            return TestWorld.RunOasis(World.Value, ItemsPath(items), TestWorld.Parameters(EnumPeril.Cyclone, individualRiskMode, numSamples));
        }

        [Fact]
        public void LossesGrowWithWind_PreCodeBuildingsLoseMore_NoneOutsideTheAffectedRegions()
        {
            // Mean divides by the sample count, so samples with no loss row count as zero.
            const int samples = 100;
            // Three items share the grid cell and differ only in vintage or height; pc and cresta
            // reach their regions through the mappings; calm sits in postcode 4000; perth lies far
            // from the only grid cell; anylob is rewritten to lob_id 0.
            var losses = Run(Item("pre", "-19.26,146.82", "", "", "{'YearBuilt':1970}") +
                             Item("post", "-19.26,146.82", "", "", "{'YearBuilt':2000}") +
                             Item("tower", "-19.26,146.82", "", "", "{'YearBuilt':1970,'Highrise':true}") +
                             Item("pc", ",", "4810", "", "{'YearBuilt':1970}") +
                             Item("cresta", ",", "", "7", "{'YearBuilt':1970}") +
                             Item("calm", ",", "4000", "", "{'YearBuilt':1970}") +
                             Item("perth", "-31.95,115.86", "", "", "{'YearBuilt':1970}") +
                             Item("anylob", "-19.26,146.82", "", "", "{}").Replace("anylob,1,", "anylob,0,"), false, samples);
            double Mean(string item, int eventId) => losses.Where(l => l.ItemId == item && l.EventId == eventId).Sum(l => l.Loss) / samples;

            // 40, 55, 70 m/s: the mean loss grows with the gust, for both vintages; pre-1981 buildings lose more
            Assert.True(Mean("pre", 1) > 0 && Mean("pre", 1) < Mean("pre", 2) && Mean("pre", 2) < Mean("pre", 3));
            Assert.True(Mean("post", 1) < Mean("post", 2) && Mean("post", 2) < Mean("post", 3));
            // At 55 and 70 m/s the pre-1981 mean must exceed the post-1981 mean by more than half
            // again.
            Assert.True(Mean("pre", 2) > 1.5 * Mean("post", 2) && Mean("pre", 3) > 1.5 * Mean("post", 3));
            // a high rise takes the open-terrain gust
            Assert.True(Enumerable.Range(1, 3).All(e => Mean("tower", e) > Mean("pre", e)));
            // 20 m/s (22 in the open) is below every claims threshold
            Assert.DoesNotContain(losses, l => l.EventId == 4);
            // regions weigh by their fractions: 70 m/s over 0.6 of the postcode in event 1, over 0.4 in event 3
            foreach (var item in new[] { "pc", "cresta" })
            {
                Assert.DoesNotContain(losses, l => l.ItemId == item && l.EventId == 2);
                // Both regions gust 70 m/s, so the ratio comes from the fractions alone, 0.6 / 0.4
                // = 1.5; the band 1.2 to 1.9 leaves room for sampling.
                Assert.InRange(Mean(item, 1) / Mean(item, 3), 1.2, 1.9);
                // Scaling the event 1 mean back by 0.6 should give about the whole-location loss
                // at 70 m/s, which pre sees in event 3, within 30%.
                Assert.InRange(Mean(item, 1) / 0.6, 0.7 * Mean("pre", 3), 1.3 * Mean("pre", 3));
            }
            // nor for a line of business that has no parameter set
            Assert.DoesNotContain(losses, l => l.ItemId == "calm" || l.ItemId == "perth" || l.ItemId == "anylob");
        }

        [Fact]
        public void VintageFromYearBuilt_ElseFromPrePostRatio_ElseHalfAndHalf()
        {
            // one location, so one random stream: the vintage alone changes the losses of event 3 (70 m/s)
            Dictionary<int, double> Losses(string props) => Run(Item("v", "-19.26,146.82", "", "", props), false, 10)
                .Where(l => l.EventId == 3).ToDictionary(l => l.Sidx, l => l.Loss);
            // A sample with no loss row counts as zero.
            double Loss(Dictionary<int, double> losses, int sidx) => losses.TryGetValue(sidx, out var loss) ? loss : 0;

            // Build years 1980 and 1981 straddle the vintage boundary, so they must give different
            // losses.
            var pre = Losses("{'YearBuilt':1980}");
            var post = Losses("{'YearBuilt':1981}");
            Assert.NotEqual(pre.Values, post.Values);
            // A ratio of 1 or 0 must reproduce the pure pre or post losses exactly, sample by
            // sample.
            Assert.Equal(pre, Losses("{'PrePostRatio':1}"));
            Assert.Equal(post, Losses("{'PrePostRatio':0}"));
            var mixed = Losses("{'PrePostRatio':0.25}");
            var unknown = Losses("{}");
            foreach (var sidx in Enumerable.Range(1, 10))
            {
                // For each sample, a ratio of 0.25 gives 0.25 of the pre loss plus 0.75 of the
                // post loss, and no vintage data gives an even mix, each within 0.1.
                Assert.Equal(0.25 * Loss(pre, sidx) + 0.75 * Loss(post, sidx), Loss(mixed, sidx), 0.1);
                Assert.Equal(0.5 * Loss(pre, sidx) + 0.5 * Loss(post, sidx), Loss(unknown, sidx), 0.1);
            }
        }

        [Fact]
        public void IndividualRisk_OneRegionPerLocation_SameInParallelBatchesAsOnOneThread()
        {
            // A thousand postcode-4810 items alternate between a 1970 build and no vintage, run in
            // individual-risk mode with one sample.
            var items = string.Concat(Enumerable.Range(1, 1000).Select(i => Item("r" + i, ",", "4810", "", i % 2 == 0 ? "{'YearBuilt':1970}" : "{}")));
            var parameters = TestWorld.Parameters(EnumPeril.Cyclone, true, 1);

            // the Oasis run of TestWorld.RunOasis, in batches of two exposures
            List<string> RunInBatches(bool singleThread)
            {
                var itemsPath = ItemsPath(items);
                var spec = TestWorld.Spec(ModelDescriptor.CyclAUS, parameters);
                // Two exposures per batch gives 500 batches for the parallel run to interleave.
                spec.BatchExposureSize = 2;
                spec.SingleThreadCalcualtion = singleThread;
                var calculator = LossCalculators.GetLossCalculator(World.Value, new ConduitService(EnumDbBrand.FlatFileReader, itemsPath), spec);
                calculator.SetResultConduit(new ConduitService(EnumDbBrand.FlatFileWriter, Path.Combine(Path.GetDirectoryName(itemsPath), "result.csv")));
                Assert.Equal(EnumCalculationResult.Success, calculator.Start(CancellationToken.None).CompletionStatus);
                // The loss lines are read from u_lossoasis in the items directory, with the header
                // skipped, and sorted so that the order in which batches finish does not matter.
                return File.ReadAllLines(Path.Combine(Path.GetDirectoryName(itemsPath), "u_lossoasis")).Skip(1).OrderBy(l => l).ToList();
            }

            var single = RunInBatches(true);
            // Parallel batches must give exactly the same lines as one thread.
            Assert.Equal(single, RunInBatches(false));

            // each location draws region 31 (hit in event 1) or region 32 (hit in event 3) for all events, never both
            var eventsByItem = single.Select(l => l.Split(',')).GroupBy(f => f[1], f => f[0]).ToDictionary(g => g.Key, g => g.Distinct().ToList());
            Assert.All(eventsByItem.Values, events => Assert.Single(events));
            Assert.Contains(eventsByItem.Values, events => events[0] == "1");
            Assert.Contains(eventsByItem.Values, events => events[0] == "3");
        }
    }
}
