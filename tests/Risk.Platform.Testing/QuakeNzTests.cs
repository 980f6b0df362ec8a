/*
 * Runs the New Zealand earthquake model on four items that reach the hazard by postcode, by
 * address, and by coordinates on the NZMG grid, with and without liquefaction. The lazily built
 * world writes the hazard tables, a one-cell grid and an encrypted, compressed liquefaction raster
 * into the shared hazard folder, once per process. One test checks mean losses in one-sample runs;
 * the other checks the chance of claiming in individual risk mode and the damage carried by the
 * samples that claim.
 */
using System;
using System.IO;
using System.Linq;
using Risk.Platform.DbAccess;
using Risk.Platform.DbAccess.Calculators;
using Risk.Platform.DbAccess.Calculators.Host;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;
using Xunit;

namespace Risk.Platform.Testing
{
    public class QuakeNzTests
    {
        // 1 postcode 6011; 2 address 5001 (cell 202, liquefaction index 51); 3 at -41.0, 174.9 (NZMG 2669819 E, 6021220 N:
        // grid cell 101, north-west quarter of raster nzTest_5_4); 4 at -41.2865, 174.7762, outside the grid: postcode 6011
        private const string Items =
            "best_res,loc_id,lob_id,latitude,longitude,country_code,state,address_type,address_id,catchment_type,catchment_id,fine_type,fine_id,med_type,med_id,lrg_type,lrg_id,zone_type,zone_id,props\n" +
            "1,1,1,,,nz,,,,,,,,1,6011,,,,,\"{\"\"YearBuilt\"\":1990,\"\"StructureType\"\":1}\"\n" +
            "0,2,1,,,nz,,0,5001,,,,,,,,,,,\"{\"\"YearBuilt\"\":1990,\"\"StructureType\"\":1}\"\n" +
            "7,3,1,-41.0,174.9,nz,,,,,,,,,,,,,,\"{\"\"YearBuilt\"\":1990,\"\"StructureType\"\":1}\"\n" +
            "7,4,1,-41.2865,174.7762,nz,,,,,,,,1,6011,,,,,\"{\"\"YearBuilt\"\":1990,\"\"StructureType\"\":1}\"\n";

        private const string Coverages = "origin_file_line,peril_id,cover_id,value,deductible,scale_id,limit,currency\n" +
            "1,,1,100000,,1,,NZD\n2,,1,100000,,1,,NZD\n3,,1,100000,,1,,NZD\n4,,1,100000,,1,,NZD\n";

        private static readonly Lazy<ConduitService> Hazard = new Lazy<ConduitService>(() =>
        {
            // mean damage and claim chance per cover; the age band 2 rows belong to older houses than the items
            var hazard = TestWorld.ModelDatabase(ModelDescriptor.QuakeNZ, @"
                CREATE TABLE quakenz_info_50k (event_id INTEGER, year_num INTEGER);
                INSERT INTO quakenz_info_50k VALUES (1, 7);
                CREATE TABLE quakenz_cell_id_id_50k (cell_id_id INTEGER, event_id INTEGER, cover INTEGER, age_id INTEGER, structure_type INTEGER, damage REAL);
                INSERT INTO quakenz_cell_id_id_50k VALUES (101, 1, 1, 1, 1, 0.2), (202, 1, 1, 1, 1, 0.1), (202, 1, 1, 2, 1, 0.4);
                CREATE TABLE quakenz_claims_50k (cell_id_id INTEGER, event_id INTEGER, cover INTEGER, claims REAL);
                INSERT INTO quakenz_claims_50k VALUES (101, 1, 1, 0.5), (202, 1, 1, 0.5);
                CREATE TABLE quakenz_postcode_50k (postcode INTEGER, event_id INTEGER, cover INTEGER, age_id INTEGER, structure_type INTEGER, damage REAL);
                INSERT INTO quakenz_postcode_50k VALUES (6011, 1, 1, 1, 1, 0.05), (6011, 1, 1, 2, 1, 0.3);
                CREATE TABLE quakenz_postcode_claims_50k (postcode INTEGER, event_id INTEGER, cover INTEGER, claims REAL);
                INSERT INTO quakenz_postcode_claims_50k VALUES (6011, 1, 1, 0.25);
                CREATE TABLE rf_address (address_id INTEGER, cell_id_id INTEGER, liquefaction_index INTEGER);
                INSERT INTO rf_address VALUES (5001, 202, 51);");

            // one 32 km base cell of the NZMG grid
            var folder = Path.Combine(TestWorld.HazardPath, "quakenz");
            // Centroid and size are in NZMG metres. The 32 km cell around 2676976 E, 6017399 N
            // holds item 3's point, which lies about 7 km west and 4 km north of the centroid.
            TestWorld.Execute(new ConduitService(EnumDbBrand.Sqlite, TestWorld.ConnectionString(Path.Combine(folder, "quakenz2.s3db"))),
                "CREATE TABLE grid (id TEXT, centroid_x REAL, centroid_y REAL, size INTEGER);" +
                "INSERT INTO grid VALUES ('101', 2676976.243, 6017399.647, 32000);");

            // liquefaction rating 102 in the north-west quarter of the raster (rows run north to south), none elsewhere
            const int width = 7832, height = 10717;
            // One byte per pixel; every pixel is zero except the quarter filled below.
            var raster = new byte[width * height];
            // The first width / 2 bytes of each of the first height / 2 rows are set to 102, which
            // makes the north-west quarter where item 3's point falls.
            for (var row = 0; row < height / 2; row++) Array.Fill(raster, (byte) 102, row * width, width / 2);
            // The raster is compressed with Snappy and then encrypted with RijndaelHelper under a
            // fixed pass phrase and salt.
            File.WriteAllBytes(Path.Combine(folder, "nzTest_5_4.dat"),
                RijndaelHelper.EncryptBytes(Snappier.Snappy.CompressToArray(raster), "YOUR_RASTER_PASSWORD", "YOUR_RASTER_SALT"));
            return hazard;
        });

        private static CalculationParameters Parameters(bool individualRiskMode, int numSamples, bool liquefaction)
        {
            // Both tests need country nz and their own liquefaction setting on top of the shared
            // defaults.
            var parameters = TestWorld.Parameters(EnumPeril.Quake, individualRiskMode, numSamples);
            parameters.CountryCode = "nz";
            parameters.IncludeLiquefaction = liquefaction;
            return parameters;
        }

        [Theory]
        [InlineData(false, 10000, 20000)]
        // address: 1 - 0.9 * (1 - 0.1 * 51 / 255) = 0.118; lat/long: 1 - 0.8 * (1 - 0.2 * 102 / 255) = 0.264
        [InlineData(true, 11800, 26400)]
        public void MeanLossIsTheTableDamageRaisedByTheLiquefactionPotentialWhereItIsKnown(bool liquefaction, double address, double latLong)
        {
            // One sample without individual risk mode gives each item a single row for event 1,
            // sample 1.
            var losses = TestWorld.RunOasis(Hazard.Value, TestWorld.OasisItems(Items, Coverages), Parameters(false, 1, liquefaction));

            Assert.All(losses, l => Assert.Equal((1, 1), (l.EventId, l.Sidx)));
            var byItem = losses.ToDictionary(l => l.ItemId, l => l.Loss);
            Assert.Equal(4, byItem.Count);
            // Items 1 and 4 both come out at 0.05 of 100,000 in either case: item 1 uses only its
            // postcode, and item 4 lies outside the grid, so the raster gives it no liquefaction
            // rating.
            Assert.Equal(5000, byItem["1"], 0);
            Assert.Equal(address, byItem["2"], 0);
            Assert.Equal(latLong, byItem["3"], 0);
            Assert.Equal(5000, byItem["4"], 0);
        }

        [Fact]
        public void InIndividualRiskModeARiskClaimsByChanceAndThenCarriesTheDamageOfTheRisksThatClaim()
        {
            // Only item 2 is kept; it reaches cell 202 through its address.
            var losses = TestWorld.RunOasis(Hazard.Value, TestWorld.OasisItems(Items, Coverages), Parameters(true, 200, false))
                .Where(l => l.ItemId == "2").ToList();

            // claims 0.5, damage 0.1: half the samples claim 0.1 / 0.5 of the value
            Assert.InRange(losses.Count, 70, 130);
            // Every row holds the same 20,000, so the samples with no row are the ones that did
            // not claim; with 200 draws at a claim chance of 0.5, the accepted range of 70 to 130
            // leaves a wide margin.
            Assert.All(losses, l => Assert.Equal(20000, l.Loss, 0));
            // A claiming sample appears once, never twice.
            Assert.Equal(losses.Count, losses.Select(l => l.Sidx).Distinct().Count());
        }
    }
}
