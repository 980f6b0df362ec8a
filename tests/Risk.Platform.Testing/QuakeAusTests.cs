/*
 * Checks the Australian earthquake model through an Oasis run on a small hazard world, and checks
 * its damage sampler on its own. The lazily built world holds event, cell and postcode quantile
 * tables, a two-cell grid and market ratio tables, and is written once per process into the shared
 * hazard folder. In the run test, locations with coordinates resolve through the grid to a cell,
 * and the postcode item resolves through the concordance to 2002 and then through the market
 * ratios. Structure type and the pre/post ratio then choose which age rows are used, and each item
 * lands on a different part of the world.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Risk.Platform.DbAccess.Calculators;
using Risk.Platform.DbAccess.Calculators.Host;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;
using Xunit;

namespace Risk.Platform.Testing
{
    public class QuakeAusTests
    {
        // Grid: base cell (5,15) divided; its SW quarter is cell 101 (quantile rows), its NE quarter cell 102 (none).
        // Postcode 2002 has age 0 and age 1 rows of structure type 0 and market ratios post 1 : pre 3.
        private static readonly Lazy<ConduitService> World = new Lazy<ConduitService>(() =>
        {
            // The grid and market files are written under the model's code name in the hazard
            // folder, beside the model database that ModelDatabase creates.
            var folder = Path.Combine(TestWorld.HazardPath, ModelDescriptor.QuakeAUS.CodeName);
            // 21 quantile columns, q0 to q20, shared by the cell and the postcode tables.
            var quantiles = string.Join(", ", Enumerable.Range(0, 21).Select(i => "q" + i + " REAL"));
            // Event 1 has cell 101 rows for structure type 10 at ages 0 and 1 and a flat 0.9 row
            // of type 34; event 2 has only type 10 at age 0. With a step of 0.005, age 0 quantiles
            // run from 0.10 to 0.20 and age 1 quantiles from 0.30 to 0.40, so a 100,000 building
            // loses 10,000 to 20,000 or 30,000 to 40,000. Item 5's expected 90,000 matches only
            // the type 34 row. The postcode rows are flat: 0.2 at age 0 and 0.6 at age 1.
            var hazard = TestWorld.ModelDatabase(ModelDescriptor.QuakeAUS,
                "CREATE TABLE quakeaus_info_50k (event_id INTEGER, year_num INTEGER, lelr REAL);" +
                "INSERT INTO quakeaus_info_50k VALUES (1, 1, 0), (2, 7, 0);" +
                $"CREATE TABLE quakeaus_cell_id_id_50k (cell_id_id INTEGER, lob INTEGER, structure_type INTEGER, age INTEGER, cover INTEGER, event_id INTEGER, {quantiles});" +
                $"CREATE TABLE quakeaus_postcode_50k (postcode INTEGER, lob INTEGER, structure_type INTEGER, age INTEGER, cover INTEGER, event_id INTEGER, {quantiles});" +
                "INSERT INTO quakeaus_cell_id_id_50k VALUES " + Row(101, 10, 0, 1, 0.10, 0.005) + "," + Row(101, 10, 0, 2, 0.10, 0.005) + "," +
                Row(101, 10, 1, 1, 0.30, 0.005) + "," + Row(101, 34, 0, 1, 0.90, 0) + ";" +
                "INSERT INTO quakeaus_postcode_50k VALUES " + Row(2002, 0, 0, 1, 0.2, 0) + "," + Row(2002, 0, 1, 1, 0.6, 0) + ";");
            // The two cells are 1.28 apart in both latitude and longitude, matching their size, so
            // item 1 falls in cell 101 and item 3 in cell 102.
            TestWorld.Execute(new ConduitService(EnumDbBrand.Sqlite, TestWorld.ConnectionString(Path.Combine(folder, "quakeaus6grid.s3db"))),
                "CREATE TABLE grid (cell_id_id INTEGER, latitude REAL, longitude REAL, size REAL);" +
                "INSERT INTO grid VALUES (101, -33.48151598, 151.83990092, 1.28), (102, -32.20151598, 153.11990092, 1.28);" +
                "CREATE TABLE grid_id_id (id INTEGER, cellid TEXT);");
            // Cell ratios are zero for cell 101. Postcode 2002 weights age 0 by 1 and age 1 by 3,
            // which gives item 2 shares of 0.25 and 0.75: 0.25 * 0.2 + 0.75 * 0.6 = 0.5, or 50,000
            // on 100,000.
            TestWorld.Execute(new ConduitService(EnumDbBrand.Sqlite, TestWorld.ConnectionString(Path.Combine(folder, "quakeaus6market_v2_5.s3db"))),
                "CREATE TABLE postcode_ratios (postcode INTEGER, lob INTEGER, age INTEGER, structure_type INTEGER, ratio REAL);" +
                "INSERT INTO postcode_ratios VALUES (2002, 1, 0, 0, 1), (2002, 1, 1, 0, 3);" +
                "CREATE TABLE cell_ratios (cell_id_id INTEGER, lob INTEGER, age INTEGER, structure_type INTEGER, ratio REAL);" +
                "INSERT INTO cell_ratios VALUES (101, 1, 0, 0, 0), (101, 1, 1, 0, 0);");
            return hazard;
        });

        // a residential building row of cover 1 whose quantile i is low + step * i
        private static string Row(int region, int structureType, int age, int eventId, double low, double step)
        {
            // The column order matches the CREATE TABLE: region, lob 1, structure type, age, cover
            // 1, event, then q0 to q20.
            return $"({region}, 1, {structureType}, {age}, 1, {eventId}, " + string.Join(", ", Enumerable.Range(0, 21).Select(i => low + step * i)) + ")";
        }

        [Fact]
        public void QuakeAus_LatLongThroughGrid_PostcodeThroughConcordanceAndMarketRatios()
        {
            const string header = "best_res,loc_id,lob_id,latitude,longitude,country_code,state,address_type,address_id,catchment_type,catchment_id,fine_type,fine_id,med_type,med_id,lrg_type,lrg_id,zone_type,zone_id,props\n";
            var items = TestWorld.OasisItems(header +
                "7,1,1,-33.87,151.21,au,NSW,,,,,,,,,,,,,\"{\"\"StructureType\"\":10,\"\"PrePostRatio\"\":0}\"\n" +    // cell 101, age 0 rows
                "1,2,1,,,au,NSW,,,,,,,1,1001,,,,,\"{\"\"StructureType\"\":0,\"\"PrePostRatio\"\":-1}\"\n" +         // unknown: 1001 -> 2002, market pre ratio 0.75
                "7,3,1,-32.0,153.0,au,NSW,,,,,,,,,,,,,\"{\"\"StructureType\"\":10,\"\"PrePostRatio\"\":0}\"\n" +         // cell 102, no hazard rows
                "7,4,1,-33.87,151.21,au,NSW,,,,,,,,,,,,,\"{\"\"StructureType\"\":10,\"\"PrePostRatio\"\":0.5}\"\n" +     // cell 101, half pre, half post
                "7,5,1,-33.87,151.21,au,NSW,,,,,,,,,,,,,\"{\"\"StructureType\"\":0,\"\"PrePostRatio\"\":0}\"\n",         // no market share of type 0: masonry veneer
                "origin_file_line,peril_id,cover_id,value,deductible,scale_id,limit,currency\n" +
                "1,,1,100000,,1,,AUD\n2,,1,100000,,1,,AUD\n3,,1,100000,,1,,AUD\n4,,1,100000,,1,,AUD\n5,,1,100000,,1,,AUD\n");

            // Individual risk mode with 3 samples, so each event that hits an item gives 3 rows.
            var losses = TestWorld.RunOasis(World.Value, items, TestWorld.Parameters(EnumPeril.Quake, true, 3));

            var known = losses.Where(l => l.ItemId == "1").ToList();
            Assert.Equal(6, known.Count);   // both events, every sample
            Assert.All(known, l => Assert.InRange(l.Loss, 10000, 20000));
            // Samples are drawn between the quantiles of a spread row, so they do not all come out
            // equal.
            Assert.True(known.Select(l => l.Loss).Distinct().Count() > 1);

            var market = losses.Where(l => l.ItemId == "2").ToList();
            Assert.Equal(new[] { 1, 2, 3 }, market.Select(l => l.Sidx).OrderBy(s => s));
            Assert.All(market, l => Assert.Equal(1, l.EventId));
            Assert.All(market, l => Assert.Equal(50000, l.Loss, 0.5));   // 0.25 * 0.2 + 0.75 * 0.6

            // Cell 102 has no hazard rows, so item 3 yields no rows at all rather than rows of
            // zero loss.
            Assert.DoesNotContain(losses, l => l.ItemId == "3");

            var mixed = losses.Where(l => l.ItemId == "4").ToList();
            Assert.Equal(6, mixed.Count);
            Assert.All(mixed, l => Assert.InRange(l.Loss, l.EventId == 1 ? 20000 : 5000, l.EventId == 1 ? 30000 : 10000));   // event 2 has age 0 rows only

            var veneer = losses.Where(l => l.ItemId == "5").ToList();
            Assert.Equal(3, veneer.Count);
            Assert.All(veneer, l => Assert.Equal(90000, l.Loss, 0.5));
        }

        [Fact]
        public void QuakeAusSampler_InterpolatesBetweenNeighbouringQuantiles()
        {
            // Damage quantile i is i * i / 400, so q10 = 0.25, q11 = 0.3025, q19 = 0.9025 and q20
            // = 1.
            var dist = new Quantiles { Damage = Enumerable.Range(0, 21).Select(i => i * i / 400f).ToList() };

            // Probability 0 returns q0, which is 0.
            Assert.Equal(0f, QuakeAusSampler.SampleDamageLoss(0, true, dist));
            Assert.Equal(0.25f, QuakeAusSampler.SampleDamageLoss(0.5, true, dist), 5);
            // Quantiles lie 0.05 apart in probability: 0.5 falls exactly on q10, and 0.525 falls
            // halfway between q10 and q11, so the result is their mean.
            Assert.Equal((0.25f + 121 / 400f) / 2, QuakeAusSampler.SampleDamageLoss(0.525, true, dist), 5);
            // 0.99 is 80 % of the way from q19 at 0.95 to q20 at 1.0, which gives 0.9025 + 0.8 *
            // (1 - 0.9025).
            Assert.Equal(361 / 400f + 0.8f * (1 - 361 / 400f), QuakeAusSampler.SampleDamageLoss(0.99, true, dist), 4);
        }
    }
}
