/*
 * Checks how loss results are stored and summarised in a database. The first test runs the hail
 * calculator twice on a SQLite portfolio built from Portfolio, writing results into that same
 * file: once raw, to see the worker files merged, indexed and removed, and once with postcode and
 * cresta summaries, whose totals are traced by hand. The second test hands CreatorSql a SqlCapture
 * conduit that only records statements, then parses the recorded SQL Server text. It checks that
 * the loss table's columns match UniLossBuffer and that each summary insert selects as many
 * columns as its table has.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Risk.Platform.DbAccess;
using Risk.Platform.DbAccess.Accessors;
using Risk.Platform.DbAccess.Calculators;
using Risk.Platform.DbAccess.Calculators.Host;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;
using Xunit;

namespace Risk.Platform.Testing
{
    public class DatabaseResultTests
    {
        // A portfolio database with the tables of CreatorSql.CreateUniExposureTable / CreateUniCoverageTable and the
        // region-to-region fractions the summaries disaggregate by: lob 0 rows serve every line of business whose bit
        // is not set in lobs (here only commercial, lob 2, has rows of its own)
        internal const string Portfolio = @"
            CREATE TABLE u_exposure (loc_id TEXT NOT NULL, latitude REAL, longitude REAL, address_type INTEGER, address_id TEXT, best_res INTEGER,
                country_code TEXT, state TEXT, zone_type INTEGER, zone_id INTEGER, catchment_type INTEGER, catchment_id INTEGER, lrg_type INTEGER,
                lrg_id INTEGER, med_type INTEGER, med_id INTEGER, fine_type INTEGER, fine_id INTEGER, lob_id INTEGER NOT NULL, props TEXT,
                modelled INTEGER DEFAULT 0, origin_file_line INTEGER NOT NULL);
            CREATE TABLE u_coverage (loc_id TEXT NOT NULL, cover_id INTEGER, peril_id INTEGER, value REAL, currency TEXT, deductible REAL,
                [limit] REAL, scale_id INTEGER, origin_file_line INTEGER NOT NULL);
            INSERT INTO u_exposure (loc_id, latitude, longitude, best_res, country_code, state, zone_type, zone_id, med_type, med_id, lob_id, props, origin_file_line) VALUES
                ('A', -33.87, 151.21, 7, 'au', 'NSW', 2, 11, 1, 2000, 1, '{""YearBuilt"":1990}', 1),
                ('B', NULL, NULL, 1, 'au', 'NSW', NULL, NULL, 1, 2000, 1, '{""YearBuilt"":1990}', 2),
                ('C', -33.87, 151.481, 7, 'au', 'NSW', NULL, NULL, NULL, NULL, 1, '{""YearBuilt"":1990}', 3),
                ('D', -33.87, 151.21, 7, 'nz', NULL, NULL, NULL, NULL, NULL, 1, '{""YearBuilt"":1990}', 4);
            INSERT INTO u_coverage (loc_id, cover_id, value, currency, scale_id, origin_file_line) VALUES
                ('A', 1, 500000, 'AUD', 1, 1), ('A', 2, 100000, 'AUD', 1, 1), ('B', 1, 400000, 'AUD', 1, 2), ('C', 1, 500000, 'AUD', 1, 3), ('D', 1, 500000, 'AUD', 1, 4);
            CREATE TABLE postcode_to_cresta (postcode INTEGER, lob_id INTEGER, cresta INTEGER, frac REAL, lobs INTEGER);
            INSERT INTO postcode_to_cresta VALUES (2000, 0, 11, 0.25, 4), (2000, 0, 12, 0.75, 4), (2000, 2, 13, 1, 4);
            CREATE TABLE ica_zone_to_cresta (ica_zone INTEGER, lob_id INTEGER, cresta INTEGER, frac REAL, lobs INTEGER);
            CREATE TABLE cresta_to_postcode (cresta INTEGER, lob_id INTEGER, postcode INTEGER, frac REAL, lobs INTEGER);
            CREATE TABLE ica_zone_to_postcode (ica_zone INTEGER, lob_id INTEGER, postcode INTEGER, frac REAL, lobs INTEGER);";

        [Fact]
        public void SqliteRunMergesWorkerFilesAndSummarises()
        {
            // Worker files are named after this file with an underscore suffix, which the check
            // after the first run looks for.
            var file = Path.Combine(TestWorld.Root, "portfolio.db");
            var portfolio = new ConduitService(EnumDbBrand.Sqlite, TestWorld.ConnectionString(file));
            TestWorld.Execute(portfolio, Portfolio);

            // One exposure per batch; the portfolio conduit is both the source of exposures and
            // the result store, and Run returns the loss table's name.
            string Run(string tag, Dictionary<string, List<EnumResolution>> summaries)
            {
                var spec = TestWorld.Spec(ModelDescriptor.HailAUS, TestWorld.Parameters(EnumPeril.Hail));
                spec.ResultTag = tag;
                spec.BatchExposureSize = 1;
                spec.SummariesToGenerate = summaries;
                var calculator = LossCalculators.GetLossCalculator(TestWorld.HailHazard.Value, portfolio, spec);
                calculator.SetResultConduit(portfolio);
                var output = calculator.Start(CancellationToken.None);
                Assert.True(output.CompletionStatus == EnumCalculationResult.Success, output.ErrorInfo);
                return output.LossTableName;
            }
            // The default condition 1 is true for every row.
            double Total(string table, string where = "1") => Convert.ToDouble(TestWorld.Query(portfolio, $"SELECT SUM(groundup) FROM {table} WHERE {where}")[0][0]);

            // each worker's losses go to a file of their own, merged into u_loss<tag> with its index, then the files go
            Assert.Equal("u_lossraw", Run("raw", null));
            Assert.Empty(Directory.GetFiles(TestWorld.Root, "portfolio.db_*"));
            // The merged table must carry exactly one index.
            Assert.Single(TestWorld.Query(portfolio, "SELECT name FROM sqlite_master WHERE type = 'index' AND tbl_name = 'u_lossraw'"));
            var losses = TestWorld.Query(portfolio, "SELECT loc_id, event_id, sample_id FROM u_lossraw").Select(r => (Loc: (string)r[0], Event: Convert.ToInt32(r[1]), Sample: Convert.ToInt32(r[2]))).ToList();
            // Only A (event 1) and B (event 3) get losses; C and D get none.
            Assert.Equal(new[] { ("A", 1), ("B", 3) }, losses.Select(l => (l.Loc, l.Event)).Distinct().OrderBy(l => l.Loc));
            // A's sample ids include -2 and -1 as well as 1 and 2.
            Assert.Equal(new[] { -2, -1, 1, 2 }, losses.Where(l => l.Loc == "A").Select(l => l.Sample).OrderBy(s => s));
            var a = Total("u_lossraw", "loc_id = 'A'");
            var b = Total("u_lossraw", "loc_id = 'B'");
            Assert.True(a > 0 && b > 0);

            // the same run summarised by location, postcode and cresta; the raw table is dropped
            var lossTable = Run("sum", new Dictionary<string, List<EnumResolution>> { { "au", new List<EnumResolution> { EnumResolution.Postcode, EnumResolution.Cresta } } });
            // The run's raw loss table no longer exists once its summaries are made.
            Assert.Empty(TestWorld.Query(portfolio, $"SELECT name FROM sqlite_master WHERE name = '{lossTable}'"));
            // Totals are compared to 0 decimal places; C and D add nothing, so the location
            // summary totals a + b.
            Assert.Equal(a + b, Total("u_losssum_locid"), 0);
            Assert.Equal(a, Total("u_losssum_locid", "reg_id = 'A'"), 0);
            // A and B both have med_id 2000, so that postcode holds all of both.
            Assert.Equal(a + b, Total("u_losssum_postcode", "reg_id = 2000"), 0);
            // B has no cresta of its own: its postcode's residential fractions share it out
            Assert.Equal(a + 0.25 * b, Total("u_losssum_cresta", "reg_id = 11"), 0);
            Assert.Equal(0.75 * b, Total("u_losssum_cresta", "reg_id = 12"), 0);
            Assert.Equal(a + b, Total("u_losssum_cresta"), 0);
        }

        [Fact]
        public void SqlServerStatementsFitTheBufferAndTheirTables()
        {
            var conduit = new SqlCapture();
            var creator = new CreatorSql(conduit);
            creator.CreateUniLossTable("u_lossx");
            creator.CreateLocIdSummaryFromRaw(null, "u_lossx", "u_exposure_p1");
            creator.CreateSummaryTable(null, "u_lossx");
            creator.CreateSummaryTable(null, "u_lossx", "u_exposure_p1", EnumResolution.Postcode, "au", creator.GetLocResultSummaryFunc());

            // SqlBulkCopy maps the buffer's columns to the loss table's by ordinal
            var buffer = new UniLossBuffer();
            // The regex takes each "[name] [" column definition from the create statement, in
            // order, and compares it with the buffer's names by position.
            Assert.Equal(Regex.Matches(conduit.Sql[0], @"\[(\w+)\] \[").Select(m => m.Groups[1].Value), Enumerable.Range(0, buffer.FieldCount).Select(buffer.GetName));

            // each summary insert fills a table made before it, with as many columns as the table has
            var tables = new Dictionary<string, int>();
            var inserts = new List<string>();
            foreach (var sql in conduit.Sql.Skip(1))
            {
                // A create may carry a dbo. prefix, and its column list runs to the last closing
                // parenthesis.
                var create = Regex.Match(sql, @"^\s*create table (?:dbo\.)?(\w+) \((.*)\)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                // An insert must use WITH (TABLOCK) and SELECT; the lazy match ends the select
                // list at the first from.
                var insert = Regex.Match(sql, @"^\s*insert into (?:dbo\.)?(\w+) WITH \(TABLOCK\)\s+SELECT (.*?) from ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                Assert.True(create.Success || insert.Success, sql);
                // The tables lookup throws for an insert whose table was not created earlier, and
                // Add throws for a table created twice.
                if (create.Success) tables.Add(create.Groups[1].Value, Columns(create.Groups[2].Value));
                else Assert.Equal(tables[insert.Groups[1].Value], Columns(insert.Groups[2].Value));
                if (insert.Success) inserts.Add(insert.Groups[1].Value);
            }
            // the postcode summary takes located risks as they are and shares out the cresta and ICA zone risks
            Assert.Equal(new[] { "u_lossx_locid", "u_lossx_all", "u_lossx_postcode", "u_lossx_postcode", "u_lossx_postcode" }, inserts);
            // With one loss-table create, three summary creates and five inserts, the three
            // postcode inserts must be the last statements, Sql[6] to Sql[8]; the last two are the
            // cresta and ICA zone shares.
            Assert.Contains("cresta_to_postcode c on e.zone_id = c.cresta", conduit.Sql[7]);
            Assert.Contains("ica_zone_to_postcode c on e.lrg_id = c.ica_zone", conduit.Sql[8]);
        }

        private static int Columns(string list)
        {
            // Counts top-level commas plus one, ignoring commas inside parentheses, because depth
            // is updated before each comparison: in "[a] decimal(18, 2), [b] int" only the second
            // comma is at depth 0, so the result is 2.
            var depth = 0;
            return 1 + list.Count(c => (depth += c == '(' ? 1 : c == ')' ? -1 : 0) == 0 && c == ',');
        }

        /// <summary>
        /// A SQL Server conduit that keeps the statements it is given instead of sending them to a server
        /// </summary>
        private class SqlCapture : SqlServerConduit
        {
            public readonly List<string> Sql = new List<string>();
            /// <summary>
            /// An in-memory SQLite connection, opened on the first command, lets CreatorSql execute
            /// whatever it is handed without any server.
            /// </summary>
            private readonly SQLiteConnection _nowhere = new SQLiteConnection("Data Source=:memory:");

            public SqlCapture() : base("Data Source=nowhere")
            {
            }

            /// <summary>
            /// Only the text is kept; the returned command just selects 1 on the in-memory
            /// connection.
            /// </summary>
            public override DbCommand GetCommand(string cmdText)
            {
                Sql.Add(cmdText);
                if (_nowhere.State != System.Data.ConnectionState.Open) _nowhere.Open();
                return new SQLiteCommand("SELECT 1", _nowhere);
            }
        }
    }
}
