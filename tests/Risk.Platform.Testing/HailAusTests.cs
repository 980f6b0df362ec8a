using System;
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
    public class HailAusTests
    {
        private const string Header = "best_res,loc_id,lob_id,latitude,longitude,country_code,state,address_type,address_id,catchment_type,catchment_id,fine_type,fine_id,med_type,med_id,lrg_type,lrg_id,zone_type,zone_id,props\n";

        /// <summary>
        /// This is a logistic curve: a is its plateau, c the hail size at which it reaches a/2, and
        /// b its steepness.
        /// </summary>
        private static double Sigmoid(double a, double b, double c, double size) => a / (1 + Math.Exp(-b * (size - c)));

        // Residential building: mean damage ratio times the mean claims ratio of the hail size, times the lognormal's mean factor
        private static double ResidentialBuilding(double size)
        {
            // Stones under 3 cm cause no damage. The claims ratio is the average of the lower and
            // upper curves. exp(0.4²/2) = exp(0.08) ≈ 1.0833 is the mean of a lognormal factor
            // with median 1 and sigma 0.4.
            return size < 3 ? 0 : Sigmoid(0.074, 0.65, 6.6, size) * (Sigmoid(0.57, 0.96, 8.1, size) + Sigmoid(1.00, 0.76, 6.3, size)) / 2 * Math.Exp(0.4 * 0.4 / 2);
        }

        [Fact]
        public void OasisRunLosesWhereTheStormsHit()
        {
            // 15 km east of storm 1's centre is inside its outer (3 cm) ellipse only, 25 km east is outside both
            var items = TestWorld.OasisItems(Header +
                "7,1,1,-33.87,151.21,au,NSW,,,,,,,,,,,,,\"{\"\"YearBuilt\"\":1990}\"\n" +
                "7,2,1,-33.87,151.21,au,NSW,,,,,,,,,,,,,\"{\"\"YearBuilt\"\":1990}\"\n" +
                "7,3,1,-33.87,151.3726,au,NSW,,,,,,,,,,,,,\"{\"\"YearBuilt\"\":1990}\"\n" +
                "7,4,1,-33.87,151.481,au,NSW,,,,,,,,,,,,,\"{\"\"YearBuilt\"\":1990}\"\n" +
                "1,5,1,,,au,NSW,,,,,,,1,2000,,,,,\"{\"\"YearBuilt\"\":1990}\"\n" +
                "7,6,1,-33.87,151.21,au,NSW,,,,,,,1,2000,,,,,\"{\"\"YearBuilt\"\":1990}\"\n" +
                "7,7,1,-34.0,151.21,au,NSW,,,,,,,,,,,,,\"{\"\"YearBuilt\"\":1990}\"\n",
                "origin_file_line,peril_id,cover_id,value,deductible,scale_id,limit,currency\n" +
                "1,,1,500000,,1,,AUD\n2,,2,100000,,1,,AUD\n3,,1,500000,,1,,AUD\n4,,1,500000,,1,,AUD\n" +
                "5,,1,400000,,1,,AUD\n6,,4,50000,,1,,AUD\n7,,1,500000,,1,,AUD\n");

            // Items 3 and 4 lie 0.1626 and 0.271 degrees east of item 1. At 33.87° south a degree
            // of longitude is about 92.4 km, so they are about 15 and 25 km away.
            var rows = TestWorld.RunOasis(TestWorld.HailHazard.Value, items, TestWorld.Parameters(EnumPeril.Hail));

            // Item 4, outside both ellipses, and item 7 at -34.0 get no rows at all.
            Assert.Equal(new[] { "1", "2", "3", "5", "6" }, rows.Select(r => r.ItemId).Distinct().OrderBy(i => i));
            // the samples, the analytical mean (-1) and its standard deviation (-2), which motor losses lack
            foreach (var item in rows.GroupBy(r => r.ItemId))
            {
                // Only the motor item 6 lacks the -2 row.
                Assert.Equal(item.Key == "6" ? new[] { -1, 1, 2 } : new[] { -2, -1, 1, 2 }, item.Select(r => r.Sidx).OrderBy(s => s));
                Assert.All(item, r => Assert.True(r.Loss > 0));
            }
            double Mean(string item) => rows.Single(r => r.ItemId == item && r.Sidx == -1).Loss;
            // Only the postcode item 5 takes its loss from event 3.
            Assert.All(rows.Where(r => r.ItemId != "5"), r => Assert.Equal(1, r.EventId));
            // Precision 0 compares after rounding to whole units.
            Assert.Equal(500000 * ResidentialBuilding(6), Mean("1"), 0);
            // 3 cm is the lowest size that still damages, since only sizes under 3 give zero.
            Assert.Equal(500000 * ResidentialBuilding(3), Mean("3"), 0);
            // postcode 2000: 30 % of it under 5 cm stones, 50 % under 2.5 cm, which is below the damage cut-off
            Assert.Equal(400000 * 0.3 * ResidentialBuilding(5), Mean("5"), 0);
            Assert.Equal(3, rows.First(r => r.ItemId == "5").EventId);
            // motor losses come from the cars in the postcode; they have no spread, so every sample is the mean
            Assert.All(rows.Where(r => r.ItemId == "6" && r.Sidx > 0), r => Assert.Equal(Mean("6"), r.Loss, 3));

            // a later run over events 2 to 3 gets none of the storms of the first run's range
            var parameters = TestWorld.Parameters(EnumPeril.Hail);
            // Event 3 still appears, so the upper bound is included.
            parameters.MinEventId = 2;
            parameters.MaxEventId = 3;
            Assert.Equal(new[] { 3 }, TestWorld.RunOasis(TestWorld.HailHazard.Value, items, parameters).Select(r => r.EventId).Distinct());
        }

        [Fact]
        public void AnalyticalRowsDeductByTheirOwnClaimsRatio()
        {
            // storm 1's 6 cm stones on a building and on a motor cover in postcode 2000, each with a deductible of 1,000
            var items = TestWorld.OasisItems(Header +
                "7,1,1,-33.87,151.21,au,NSW,,,,,,,,,,,,,\"{\"\"YearBuilt\"\":1990}\"\n" +
                "7,2,1,-33.87,151.21,au,NSW,,,,,,,1,2000,,,,,\"{\"\"YearBuilt\"\":1990}\"\n",
                "origin_file_line,peril_id,cover_id,value,deductible,scale_id,limit,currency\n1,,1,500000,1000,1,,AUD\n2,,4,50000,1000,1,,AUD\n");
            // The items come from flat files, but the result goes to SQLite so the deducted amount
            // can be queried per sample.
            var calculator = LossCalculators.GetLossCalculator(TestWorld.HailHazard.Value, new ConduitService(EnumDbBrand.FlatFileReader, items), TestWorld.Spec(ModelDescriptor.HailAUS, TestWorld.Parameters(EnumPeril.Hail)));
            var result = new ConduitService(EnumDbBrand.Sqlite, TestWorld.ConnectionString(Path.Combine(Path.GetDirectoryName(items), "result.db")));
            calculator.SetResultConduit(result);
            Assert.Equal(EnumCalculationResult.Success, calculator.Start(CancellationToken.None).CompletionStatus);
            // groundup minus gross is what the deductible took off.
            double Deducted(string locId, int sample) => Convert.ToDouble(TestWorld.Query(result, $"SELECT groundup - gross FROM u_lossoasis WHERE loc_id = '{locId}' AND sample_id = {sample}")[0][0]);

            // the spread row deducts by the spread of the claims ratio, uniform between the lower and upper claims curves
            Assert.Equal(1000 * (Sigmoid(1.00, 0.76, 6.3, 6) - Sigmoid(0.57, 0.96, 8.1, 6)) / Math.Sqrt(12), Deducted("1", -2), 1);
            // the car park fills for certain, so the mean row's claiming cars are the samples' ones
            Assert.Equal(Deducted("2", 1), Deducted("2", -1), 1);
        }

        [Fact]
        public void OasisRerunWritesAfreshAndSqliteResultHoldsTheLosses()
        {
            // The doubled braces in the interpolated string come out as the single braces of the
            // JSON props.
            string Items(int count) => Header + string.Concat(Enumerable.Range(1, count).Select(i => $"7,{i},1,-33.87,151.21,au,NSW,,,,,,,,,,,,,\"{{\"\"YearBuilt\"\":1990}}\"\n"));
            string Covers(int count) => "origin_file_line,peril_id,cover_id,value,deductible,scale_id,limit,currency\n" + string.Concat(Enumerable.Range(1, count).Select(i => $"{i},,1,500000,,1,,AUD\n"));
            var items = TestWorld.OasisItems(Items(3), Covers(3));
            Assert.Equal(3, TestWorld.RunOasis(TestWorld.HailHazard.Value, items, TestWorld.Parameters(EnumPeril.Hail)).Select(r => r.ItemId).Distinct().Count());

            // the same folder again with one item: only its own rows remain
            File.WriteAllText(items, Items(1));
            // The coverage file beside the items is coverages_rf.csv. Both files are cut to one
            // item so the rerun reads a matching pair.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(items), "coverages_rf.csv"), Covers(1));
            var rows = TestWorld.RunOasis(TestWorld.HailHazard.Value, items, TestWorld.Parameters(EnumPeril.Hail));
            Assert.Equal(new[] { "1" }, rows.Select(r => r.ItemId).Distinct());

            // a SQLite result of the flat-file run holds its loss table and no summaries, which need the exposure table
            var calculator = LossCalculators.GetLossCalculator(TestWorld.HailHazard.Value, new ConduitService(EnumDbBrand.FlatFileReader, items), TestWorld.Spec(ModelDescriptor.HailAUS, TestWorld.Parameters(EnumPeril.Hail)));
            var result = new ConduitService(EnumDbBrand.Sqlite, TestWorld.ConnectionString(Path.Combine(Path.GetDirectoryName(items), "result.db")));
            calculator.SetResultConduit(result);
            var output = calculator.Start(CancellationToken.None);
            Assert.True(output.CompletionStatus == EnumCalculationResult.Success, output.ErrorInfo);
            // Both sums take every row of item 1, including the analytical -1 and -2 rows.
            Assert.Equal(rows.Sum(r => r.Loss), Convert.ToDouble(TestWorld.Query(result, "SELECT SUM(groundup) FROM u_lossoasis WHERE loc_id = '1'")[0][0]), 0);
        }

        [Fact]
        public void RandomStreamIsTheSameForTheSameParameters()
        {
            double[] Draws(int seed, string locId)
            {
                // Both the seed and the location id feed the stream, as the two NotEqual checks
                // below show.
                var sequence = new RandomFuncSequence(new LossModelRandomFunc(), new RandomFuncParams(locId, EnumCover.Building, EnumLineOfBusiness.Residential, 7, EnumPeril.Hail, "au", seed));
                return Enumerable.Range(0, 5).Select(i => sequence.NextDouble()).Concat(new[] { sequence.NextGaussian(), sequence.NextBeta(4, 4) }).ToArray();
            }

            Assert.Equal(Draws(1, "loc"), Draws(1, "loc"));
            Assert.NotEqual(Draws(1, "loc"), Draws(2, "loc"));
            Assert.NotEqual(Draws(1, "loc"), Draws(1, "other"));
            // The first five uniform draws must all differ.
            Assert.Equal(5, Draws(1, "loc").Take(5).Distinct().Count());
            // the stream depends on nothing that changes from one process to the next
            Assert.Equal(0.5407, Draws(1, "loc")[0], 4);
        }
    }
}
