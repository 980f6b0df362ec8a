/*
 * Tests that exposure loaders turn flat files or SQLite tables into batched items with their
 * covers, financial terms and property defaults for a calculation run. Each test instance owns a
 * temporary directory that holds its CSV files or SQLite database, and Dispose removes it.
 * Parameters builds the run settings for a peril, the SQL helpers create and fill the exposure and
 * coverage tables, and Load sets the input scale before enumerating the loader. Coverage rows join
 * their exposure through origin_file_line, and loc_id is always 100 plus that line.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using Risk.Platform.DbAccess;
using Risk.Platform.DbAccess.Calculators;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;
using Xunit;

namespace Risk.Platform.Testing
{
    public class ExposureLoaderTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own directory and
        /// database file.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("exposure-tests-").FullName;

        public void Dispose()
        {
            // Pooled SQLite connections can keep the database file open, so the pools are cleared
            // before the directory is deleted recursively.
            SQLiteConnection.ClearAllPools();
            Directory.Delete(_dir, true);
        }

        private static CalculationParameters Parameters(EnumPeril peril)
        {
            var p = CalculationParametersFactory.GetCalculationParameters(peril);
            // Starts from the peril's default parameters, then sets the calculation type and pins
            // the country to "au", which decides which rows the SQLite loader keeps.
            p.CalculationType = peril;
            p.CountryCode = "au";
            return p;
        }

        // the loader as LossCalculators makes it, enumerated as the calculator base does after setting the input scale
        private static List<List<UniExposure>> Load(IExposureLoader loader, CalculationParameters parameters)
        {
            // The scale is one plus InputScaling: an InputScaling of 0.5 gives 1.5, so a cover
            // value of 1000 loads as 1500.
            loader.InputScale = 1 + parameters.InputScaling;
            return loader.ToList();
        }

        // u_exposure and u_coverage with the columns of CreatorSql.CreateUniExposureTable / CreateUniCoverageTable
        private ConduitService SqliteExposures(string rowsSql)
        {
            // The table definitions and the test's inserts run as one command on a file database
            // in the test directory, and the conduit is closed so the loader opens its own.
            var service = new ConduitService(EnumDbBrand.Sqlite, $"Data Source={Path.Combine(_dir, "exposure.db")};Version=3;");
            var conduit = service.GetConduit();
            using (var cmd = conduit.GetCommand(
                "CREATE TABLE u_exposure ([loc_id] [varchar](100) NOT NULL, [latitude] [float] NULL, [longitude] [float] NULL," +
                " [address_type] [tinyint] NULL, [address_id] [varchar](50) NULL, [best_res] [tinyint] NULL, [country_code] [char](2) NULL," +
                " [state] [varchar](50) NULL, [zone_type] [tinyint] NULL, [zone_id] [int] NULL, [catchment_type] [tinyint] NULL," +
                " [catchment_id] [int] NULL, [lrg_type] [tinyint] NULL, [lrg_id] [int] NULL, [med_type] [tinyint] NULL, [med_id] [int] NULL," +
                " [fine_type] [tinyint] NULL, [fine_id] [int] NULL, [lob_id] [int] NOT NULL, [props] [varchar](1024) NULL," +
                " [modelled] [smallint] DEFAULT 0, [origin_file_line] [int] NOT NULL);" +
                "CREATE TABLE u_coverage ([loc_id] [varchar](100) NOT NULL, [cover_id] [tinyint] NULL, [peril_id] [tinyint] NULL," +
                " [value] [float] NULL, [currency] [char](3) NULL, [deductible] [float] NULL, [limit] [float] NULL, [scale_id] [tinyint] NULL," +
                " [origin_file_line] [int] NOT NULL);" + rowsSql))
            {
                cmd.ExecuteNonQuery();
            }
            conduit.Close();
            return service;
        }

        /// <summary>
        /// Only the columns the loader reads are filled; every item is in NSW with med_type 1,
        /// med_id 2000 and lob_id 1.
        /// </summary>
        private static string Exposure(int line, string country = "au", string props = "{}") =>
            $"INSERT INTO u_exposure (loc_id, best_res, country_code, state, med_type, med_id, lob_id, props, origin_file_line)" +
            $" VALUES ('{100 + line}', 1, '{country}', 'NSW', 1, 2000, 1, '{props}', {line});";

        /// <summary>
        /// Values are positional and match u_coverage's column order; an unset peril, deductible or
        /// limit stays NULL.
        /// </summary>
        private static string Cover(int line, int coverId, string value, string deductible = "NULL", string limit = "NULL", string peril = "NULL") =>
            $"INSERT INTO u_coverage VALUES ('{100 + line}', {coverId}, {peril}, {value}, 'AUD', {deductible}, {limit}, 1, {line});";

        [Fact]
        public void FileLoader_ItemsLongerThanTwoChunks_EveryItemGetsItsOwnCover_WithColumnDefaults()
        {
            var items = new StringBuilder("best_res,loc_id,lob_id,latitude,longitude,country_code,state,address_type,address_id,catchment_type,catchment_id,fine_type,fine_id,med_type,med_id,lrg_type,lrg_id,zone_type,zone_id,props\n");
            var coverages = new StringBuilder("origin_file_line,peril_id,cover_id,value,deductible,scale_id,limit,currency\n");
            // With 250 items and a chunk size of 100, the loader should give batches of 100, 100
            // and 50.
            for (var i = 1; i <= 250; i++)
            {
                // Props are a quoted CSV field with doubled quotes; only item 3 sets
                // StructureType, to 5.
                items.Append($"1,{100 + i},1,,,au,NSW,,,,,,,1,2000,,,,,\"{(i == 3 ? "{\"\"StructureType\"\":5}" : "{}")}\"\n");
                // The peril, deductible and limit columns are blank, so each cover keeps no terms
                // of its own.
                coverages.Append($"{i},,1,{1000 * i},,1,,AUD\n");
            }
            File.WriteAllText(Path.Combine(_dir, "items.csv"), items.ToString());
            File.WriteAllText(Path.Combine(_dir, "coverages_rf.csv"), coverages.ToString());
            var parameters = Parameters(EnumPeril.Quake);
            parameters.InputScaling = 0.5m;

            var batches = Load(new ExposureFileLoader(new ConduitService(EnumDbBrand.FlatFileReader, Path.Combine(_dir, "items.csv")), 100, parameters), parameters);

            Assert.Equal(new[] { 100, 100, 50 }, batches.Select(b => b.Count));
            var all = batches.SelectMany(b => b).ToList();
            Assert.Equal(Enumerable.Range(1, 250), all.Select(e => e.OriginFileLine));
            Assert.All(all, e =>
            {
                Assert.Equal((100 + e.OriginFileLine).ToString(), e.LocId);
                var cover = Assert.Single(e.Covers);
                Assert.Equal(EnumCover.Building, cover.CoverId);
                // 1500 per line comes from the value 1000 times line scaled by 1.5.
                Assert.Equal(1500m * e.OriginFileLine, cover.Value);
                Assert.Null(cover.Deductible);
                Assert.Null(cover.Limit);
            });
            // the quake columns take their defaults where the props leave them out
            Assert.Equal(new int?[] { 0, -1 }, new[] { all[0].Props.StructureType, all[0].Props.YearBuilt });
            Assert.Equal(-1m, all[0].Props.PrePostRatio);
            Assert.Equal(5, all[2].Props.StructureType);
        }

        [Fact]
        public void SqliteLoader_LoadsEveryItemOfTheCountryWithItsCovers_AndColumnDefaults()
        {
            var rows = new StringBuilder();
            for (var i = 251; i >= 1; i--)
            {
                rows.Append(Exposure(i, i == 120 ? "nz" : "au", i == 1 ? "{\"StructureType\":5,\"YearBuilt\":1990}" : "{}"));
                rows.Append(Cover(i, 1, (1000 * i).ToString()));
                // Even lines get a second, contents cover worth 100, so they carry two covers and
                // odd lines one.
                if (i % 2 == 0) rows.Append(Cover(i, 2, "100"));
            }
            // Cover id 254 with no value becomes the exposure's site deductible and limit and is
            // not counted among its covers.
            rows.Append(Cover(5, 254, "NULL", "50", "9000"));               // site deductible and limit
            rows.Append(Cover(7, 1, "NULL", "77", "700", peril: "3"));      // quake terms of the building
            rows.Append(Cover(7, 1, "NULL", "88", "800", peril: "4"));      // cyclone terms: not this run
            var parameters = Parameters(EnumPeril.Quake);

            var batches = Load(new ExposureSqliteLoader(SqliteExposures(rows.ToString()), 100, "u_exposure", parameters), parameters);

            Assert.Equal(new[] { 100, 100, 50 }, batches.Select(b => b.Count));
            var all = batches.SelectMany(b => b).ToDictionary(e => e.OriginFileLine);
            Assert.Equal(Enumerable.Range(1, 251).Where(i => i != 120), all.Keys);
            Assert.All(all.Values, e =>
            {
                Assert.Equal((100 + e.OriginFileLine).ToString(), e.LocId);
                Assert.Equal(e.OriginFileLine % 2 == 0 ? 2 : 1, e.Covers.Count);
                Assert.Equal(1000m * e.OriginFileLine, e.Covers[0].Value);
            });
            Assert.Equal(new[] { EnumCover.Building, EnumCover.Contents }, all[8].Covers.Select(c => c.CoverId));
            Assert.Equal((EnumDeductibleLimitType.Site, 50m, EnumDeductibleLimitType.Site, 9000m),
                (all[5].Finance.DeductibleType, all[5].Finance.Deductible.Value, all[5].Finance.LimitType, all[5].Finance.Limit.Value));
            Assert.Equal((77m, 700m), (all[7].Covers[0].Deductible.Value, all[7].Covers[0].Limit.Value));
            Assert.Null(all[9].Covers[0].Deductible);
            Assert.Equal(new int?[] { 5, 1990 }, new[] { all[1].Props.StructureType, all[1].Props.YearBuilt });
            Assert.Equal(new int?[] { 0, -1 }, new[] { all[2].Props.StructureType, all[2].Props.YearBuilt });
            Assert.Equal(-1m, all[2].Props.PrePostRatio);
        }

        [Theory]
        [InlineData(EnumParameterOverride.DefaultOnly, 10, 1000, 10, 100)]
        [InlineData(EnumParameterOverride.Force, 30, 300, 10, 100)]
        public void DeductibleAndLimitOverrides_FillOrReplaceTheCoverTerms_SharedByValue(EnumParameterOverride mode,
            int buildingDeductible, int buildingLimit, int contentsDeductible, int contentsLimit)
        {
            // Item 1 has a building worth 300 with terms 10 and 1000, plus contents worth 100 with
            // no terms; item 2 has a single building worth 500 with no terms.
            var rows = Exposure(1) + Cover(1, 1, "300", "10", "1000") + Cover(1, 2, "100") + Exposure(2) + Cover(2, 1, "500");
            var parameters = Parameters(EnumPeril.Hail);
            parameters.OverrideDeductible = mode;
            parameters.DeductibleOverride = 40;
            parameters.OverrideLimit = mode;
            parameters.LimitOverride = 400;

            var all = Load(new ExposureSqliteLoader(SqliteExposures(rows), 100, "u_exposure", parameters), parameters).SelectMany(b => b).ToList();

            // Shared by value, 40 and 400 split 3:1 give the building 30 and 300 and the contents
            // 10 and 100. DefaultOnly keeps the building's own 10 and 1000, while Force replaces
            // them.
            Assert.Equal(new decimal?[] { buildingDeductible, buildingLimit, contentsDeductible, contentsLimit },
                all[0].Covers.SelectMany(c => new[] { c.Deductible, c.Limit }));
            // A single cover takes the whole override, 40 and 400, in both modes.
            Assert.Equal(new decimal?[] { 40, 400 }, new[] { all[1].Covers[0].Deductible, all[1].Covers[0].Limit });
        }
    }
}
