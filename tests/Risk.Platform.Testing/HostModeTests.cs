/*
 * Runs the Australian hail model in host mode over a SQLite portfolio and checks both what the
 * calculator returns and which callbacks it makes on a recording host. The nested host only logs
 * each Gross and AccumulateToLayers call into a list, so the test can compare the exact order of
 * calls. The model's entry in the shared progress table is cleared first, so the counts read
 * afterwards belong to this run alone.
 */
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
    public class HostModeTests
    {
        /// <summary>
        /// The caller's part: grosses and accumulates each location's losses as they arrive
        /// </summary>
        private class Host : HostCalculatorBase
        {
            /// <summary>
            /// Filled in call order, so the assertion checks the order of the callbacks as well as
            /// which ones were made.
            /// </summary>
            public readonly List<string> Calls = new List<string>();

            public override void Gross(LocationLosses locLoss, UniExposure exp, bool individualRisk)
            {
                Calls.Add("gross " + exp.LocId + "/" + locLoss.EventId);
            }

            public override void AccumulateToLayers(LocationLosses locLoss)
            {
                Calls.Add("layers " + locLoss.LocId + "/" + locLoss.EventId);
            }
        }

        [Fact]
        public void HostGetsEachHitLocationOncePerEvent()
        {
            var portfolio = new ConduitService(EnumDbBrand.Sqlite, TestWorld.ConnectionString(Path.Combine(TestWorld.Root, "host.db")));
            TestWorld.Execute(portfolio, DatabaseResultTests.Portfolio);
            var parameters = TestWorld.Parameters(EnumPeril.Hail);
            var host = new Host();
            // CalcProgress is static and keyed by model, so it outlives a single test; removing
            // the entry keeps counts left by an earlier run in the same process out of the
            // assertions below.
            HostCalculatorBase.CalcProgress.TryRemove(ModelDescriptor.HailAUS, out _);

            var calculator = LossCalculators.GetLossCalculatorForHost(TestWorld.HailHazard.Value, new ExposureSqliteLoader(portfolio, 1, "u_exposure", parameters),
                TestWorld.Spec(ModelDescriptor.HailAUS, parameters), host);
            var losses = calculator.StartForHost(CancellationToken.None);

            // A is hit by storm 1 on both its covers, B by storm 3 through its postcode, C by none; D is not Australian
            Assert.Equal(new[] { "A/1", "B/3" }, losses.Select(l => l.LocId + "/" + l.EventId));
            Assert.Equal(new[] { EnumCover.Building, EnumCover.Contents }, losses[0].Losses.Keys.OrderBy(c => c));
            Assert.Equal(new[] { EnumCover.Building }, losses[1].Losses.Keys);
            Assert.All(losses.SelectMany(l => l.Losses.Values), l => Assert.True(l.Groundup > 0));
            // Each hit location is grossed and then accumulated, one pair per location and event,
            // and C gets no call at all.
            Assert.Equal(new[] { "gross A/1", "layers A/1", "gross B/3", "layers B/3" }, host.Calls);
            var progress = HostCalculatorBase.CalcProgress[ModelDescriptor.HailAUS];
            Assert.Equal(2, progress.ProcessedLocations);
            Assert.Equal(1, progress.SkippedLocations);
        }
    }
}
