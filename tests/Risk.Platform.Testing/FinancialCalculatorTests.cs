using System.Linq;
using Risk.Platform.Data;
using Risk.Platform.DbAccess.Calculators;
using Risk.Platform.DbAccess.Calculators.Host;
using Risk.Platform.Logic;
using Xunit;

namespace Risk.Platform.Testing
{
    public class FinancialCalculatorTests
    {
        private static UniCover Cover(EnumCover id, decimal value, decimal? deductible = null, decimal? limit = null) =>
            new UniCover { CoverId = id, Value = value, Deductible = deductible, Limit = limit, ScaleId = 1, Currency = "AUD" };

        // a building worth 800 and contents worth 200, with the exposure's own terms as the loader reads them
        private static UniExposure Exposure(FinancialProperties finance, decimal? buildingDeductible = null, decimal? buildingLimit = null) =>
            new UniExposure { Finance = finance, Covers = new[] { Cover(EnumCover.Building, 800, buildingDeductible, buildingLimit), Cover(EnumCover.Contents, 200) }.ToList() };

        // grosses the cover losses as DamageBase.AddLoss does
        private static CoverLosses Gross(UniExposure exposure, bool individualRiskMode, double building, double contents, double claimRatio = 1)
        {
            // Zero losses are left out of the dictionary, so a cover without loss has no entry at
            // all.
            var losses = new CoverLosses
            {
                Losses = new[] { (EnumCover.Building, building), (EnumCover.Contents, contents) }.Where(l => l.Item2 > 0)
                    .ToDictionary(l => l.Item1, l => new Loss { Groundup = l.Item2, ClaimRatio = claimRatio })
            };
            // Fills Gross on each loss and on AggregateLossCover in place.
            FinancialCalculator.AggregateGross(losses, exposure, individualRiskMode);
            return losses;
        }

        private static void AssertGross(CoverLosses losses, double building, double contents, double total)
        {
            Assert.Equal(building, losses.Losses[EnumCover.Building].Gross, 3);
            // Contents may have no entry when their loss was zero.
            if (losses.Losses.ContainsKey(EnumCover.Contents)) Assert.Equal(contents, losses.Losses[EnumCover.Contents].Gross, 3);
            Assert.Equal(total, losses.AggregateLossCover.Gross, 3);
        }

        [Fact]
        public void GrossByCover_OwnTermsFirst_ElseTheExposureTermsSharedByValue()
        {
            // the building's own deductible; the contents have none
            AssertGross(Gross(Exposure(new FinancialProperties(), buildingDeductible: 100), true, 500, 50), 400, 50, 450);
            // an exposure deductible by cover: 80 on the building, 20 on the contents
            var byCover = new FinancialProperties { DeductibleType = EnumDeductibleLimitType.Cover, Deductible = 100 };
            // The 100 is split 800:200 by value: building 500 - 80 = 420, contents 50 - 20 = 30.
            AssertGross(Gross(Exposure(byCover), true, 500, 50), 420, 30, 450);
            // outside individual risk mode the deductible is scaled by the claim ratio
            AssertGross(Gross(Exposure(new FinancialProperties(), buildingDeductible: 100), false, 500, 50, 0.5), 450, 50, 500);
        }

        [Fact]
        public void GrossBySite_SiteDeductibleOnTheWholeGroundup()
        {
            // covers 500 - 80 and max(0, 10 - 20); the site 510 - 100
            var site = new FinancialProperties { DeductibleType = EnumDeductibleLimitType.Site, Deductible = 100 };
            AssertGross(Gross(Exposure(site), true, 500, 10), 420, 0, 410);
        }

        [Fact]
        public void DeductibleAboveValue_LeavesNoGross()
        {
            // Gross is floored at zero: 600 under a deductible of 2000, and 700 under a site
            // deductible of 5000.
            AssertGross(Gross(Exposure(new FinancialProperties(), buildingDeductible: 2000), true, 600, 0), 0, 0, 0);
            var site = new FinancialProperties { DeductibleType = EnumDeductibleLimitType.Site, Deductible = 5000 };
            AssertGross(Gross(Exposure(site), true, 600, 100), 0, 0, 0);
        }

        [Fact]
        public void LimitReached_CapsTheGross()
        {
            // the building's own limit, and outside individual risk mode scaled by the claim ratio
            AssertGross(Gross(Exposure(new FinancialProperties(), buildingLimit: 300), true, 500, 50), 300, 50, 350);
            // The limit of 300 scaled by 0.5 caps the building at 150.
            AssertGross(Gross(Exposure(new FinancialProperties(), buildingLimit: 300), false, 500, 50, 0.5), 150, 50, 200);
            // a site limit of 300: 240 and 60 by cover, 300 at the site
            var site = new FinancialProperties { LimitType = EnumDeductibleLimitType.Site, Limit = 300 };
            // Building 250 is capped at 240 and contents 100 at 60; the site's 350 is capped at
            // 300.
            AssertGross(Gross(Exposure(site), true, 250, 100), 240, 60, 300);
        }
    }
}
