/*
 * Builds one process-wide calculation environment in the static constructor: invariant culture, a
 * temporary folder tree removed at process exit, Countries configured for embedded mode with only
 * "au" installed, and a shared SQLite database holding a postcode concordance. Tests then create
 * per-model hazard databases with ModelDatabase, write Oasis inputs with OasisItems, and build
 * parameters and a specification with Parameters and Spec. RunOasis runs the loss calculator over
 * those inputs and parses its loss file. Countries and LocalStorage are static, so every helper
 * reads and overwrites the same registrations; HailHazard builds the hail and cars databases once
 * and reuses them.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Risk.Platform.DbAccess;
using Risk.Platform.DbAccess.Calculators;
using Risk.Platform.DbAccess.Calculators.Host;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.EFModel;
using Risk.Platform.Logic;
using Xunit;

// The calculators keep their hazard lookups and local files in static state, as the program does for one run:
// the tests share one set-up, made once, and run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Risk.Platform.Testing
{
    /// <summary>
    /// The synthetic world the calculation tests run in, set up as HostCalculator.Run sets up a run behind the licence:
    /// a shared SQLite database, the local hazard folder, and one SQLite hazard database per model.
    /// </summary>
    internal static class TestWorld
    {
        /// <summary>
        /// The process id keeps separate test processes from writing into the same folder tree.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "risk-platform-tests-" + Environment.ProcessId);
        public static readonly string HazardPath = Path.Combine(Root, "Hazard");
        public static readonly ConduitService Shared;
        /// <summary>
        /// Counter behind the run1, run2, … folders that OasisItems creates, so each call gets a
        /// fresh folder.
        /// </summary>
        private static int _runs;

        static TestWorld()
        {
            // Sets both the default for threads started later and the current thread, so parsing
            // and formatting on worker threads also use '.' as the decimal separator.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Directory.CreateDirectory(HazardPath);
            // Removes the whole tree, including every model database and run folder, when the
            // process ends.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(Root, true);

            Countries.EmbeddedMode = true;
            Countries.InstalledDb = new HashSet<string> { "au" };
            LocalStorage.SetLocalBasePath(HazardPath);
            // The database file does not exist yet and is created when the first connection opens
            // it in Execute below.
            Shared = new ConduitService(EnumDbBrand.Sqlite, ConnectionString(Path.Combine(Root, "syvavodbAUS_v2_6.db")));
            Countries.SharedDatabaseConduit = Shared;

            // every other postcode stands for itself; the delivery postcode 1001 belongs to 2002, which no mail goes to
            var concordance = new StringBuilder("CREATE TABLE rf_postcode_concordance (postcode_delivery INTEGER, postcode INTEGER);");
            concordance.Append("INSERT INTO rf_postcode_concordance VALUES (1001, 2002)");
            // Values 200 to 9999 give 9800 postcodes; skipping 1001 and 2002 leaves 9798 identity
            // rows, plus the (1001, 2002) row, so 2002 never appears as a delivery postcode.
            for (var postcode = 200; postcode < 10000; postcode++) if (postcode != 1001 && postcode != 2002) concordance.Append($",({postcode},{postcode})");
            Execute(Shared, concordance + ";");
        }

        public static string ConnectionString(string file) => $"Data Source={file};Version=3;DateTimeFormat=Ticks;";

        public static void Execute(ConduitService conduitService, string sql)
        {
            // Opens a conduit, runs the whole script as one command and closes it; scripts here
            // hold several statements separated by semicolons.
            var conduit = conduitService.GetConduit();
            using (var cmd = conduit.GetCommand(sql)) cmd.ExecuteNonQuery();
            conduit.Close();
        }

        public static List<object[]> Query(ConduitService conduitService, string sql)
        {
            var rows = new List<object[]>();
            var conduit = conduitService.GetConduit();
            using (var cmd = conduit.GetCommand(sql))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // One object array per row, sized to the column count and filled in column
                    // order by GetValues.
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
            }
            conduit.Close();
            return rows;
        }

        /// <summary>
        /// Creates the model's hazard database in its local folder from a script, and registers it as HostCalculator.Run does
        /// </summary>
        public static ConduitService ModelDatabase(ModelDescriptor model, string sqlScript)
        {
            // For a model whose code name is abc, this gives the folder Hazard/abc and the file
            // syvavodbABC_v2_6.db.
            var folder = Path.Combine(HazardPath, model.CodeName);
            Directory.CreateDirectory(folder);
            var file = $"syvavodb{model.CodeName.ToUpper()}_v2_6.db";
            var conduit = new ConduitService(EnumDbBrand.Sqlite, ConnectionString(Path.Combine(folder, file)));
            Execute(conduit, sqlScript);
            // PerilsDatabaseConduit is a single slot, so the latest call wins there, while the
            // dictionary below keeps one conduit per model.
            Countries.PerilsDatabaseConduit = conduit;
            Countries.SetSuplementalPerilDatabase(model.Country, model.Peril, file);
            Countries.PerilsDependentDatabaseConduits[model] = conduit;
            return conduit;
        }

        /// <summary>
        /// Writes an Oasis items.csv and its coverages_rf.csv into a new folder; returns the items path
        /// </summary>
        public static string OasisItems(string items, string coverages)
        {
            // Interlocked makes the folder number unique even if two calls overlap.
            var folder = Path.Combine(Root, "run" + Interlocked.Increment(ref _runs));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "items.csv"), items);
            File.WriteAllText(Path.Combine(folder, "coverages_rf.csv"), coverages);
            // RunOasis finds its output next to this path, so callers pass it through unchanged.
            return Path.Combine(folder, "items.csv");
        }

        /// <summary>
        /// Parameters as HostCalculator makes them from an Oasis configuration
        /// </summary>
        public static CalculationParameters Parameters(EnumPeril peril, bool individualRiskMode = false, int numSamples = 2)
        {
            // Starts from the factory defaults for the peril and overrides only what the tests
            // need; the fixed seed of 1 makes sampled losses repeat from run to run.
            var p = CalculationParametersFactory.GetCalculationParameters(peril);
            p.CalculationType = peril;
            p.IndividualRiskMode = individualRiskMode;
            p.ReportLossByCover = false;
            p.ComputeAnalyticalLoss = true;
            p.Seed = 1;
            p.NumSamples = numSamples;
            p.CountryCode = "au";
            return p;
        }

        /// <summary>
        /// The calculation specification HostCalculator.Run builds
        /// </summary>
        public static LossCalculationSpec Spec(ModelDescriptor model, CalculationParameters parameters, string exposureTable = "u_exposure")
        {
            // The event set is sized at 50000, the same as SimulationYears; the portfolio has zero
            // rows and names the exposure table the calculator reads.
            return new LossCalculationSpec
            {
                EventSet = new EventSetDescriptor(model.Peril, model.Country, model.CodeName, 50000),
                Parameters = parameters,
                Portfolio = new Portfolio { NoRows = 0, Id = 1, StateId = 1, ExposureTableName = exposureTable },
                ResultTag = "oasis",
                SimulationYears = 50000,
                BatchExposureSize = 100,
                MaxDegreeOfParallelism = 4,
                SummariesToGenerate = new Dictionary<string, List<EnumResolution>> { { model.Country, new List<EnumResolution>() } }
            };
        }

        /// <summary>
        /// Runs the Oasis flat-file job through LossCalculators as HostCalculator.Run does and reads back u_lossoasis
        /// (event_id, item_id, sidx, loss)
        /// </summary>
        public static List<(int EventId, string ItemId, int Sidx, double Loss)> RunOasis(ConduitService hazard, string itemsPath, CalculationParameters parameters)
        {
            // The model comes from the peril and the country code "au" that Parameters sets.
            var model = ModelDescriptor.EnumPerilToModel(parameters.CalculationType, parameters.CountryCode);
            // Hazard data comes from the model's SQLite conduit, and exposure comes from a
            // flat-file reader over items.csv.
            var calculator = LossCalculators.GetLossCalculator(hazard, new ConduitService(EnumDbBrand.FlatFileReader, itemsPath), Spec(model, parameters));
            var resultPath = Path.Combine(Path.GetDirectoryName(itemsPath), "result.csv");
            calculator.SetResultConduit(new ConduitService(EnumDbBrand.FlatFileWriter, resultPath));
            var output = calculator.Start(CancellationToken.None);
            // On failure the calculator's ErrorInfo becomes the assertion message.
            Assert.True(output.CompletionStatus == EnumCalculationResult.Success, output.ErrorInfo);

            // Losses are read from the u_lossoasis file in the run folder, not from result.csv.
            var lines = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(itemsPath), "u_lossoasis"));
            // The header must match exactly; each later line such as 3,a1,1,12.5 becomes (3, "a1",
            // 1, 12.5), with the item id kept as text.
            Assert.Equal("event_id,item_id,sidx,loss", lines[0]);
            return lines.Skip(1).Select(l => l.Split(','))
                .Select(f => (int.Parse(f[0]), f[1], int.Parse(f[2]), double.Parse(f[3], CultureInfo.InvariantCulture)))
                .ToList();
        }

        /// <summary>
        /// The HailAUS hazard database, made once: storm 1 centred on -33.87,151.21 (subgrids 7031, 7033, 7034),
        /// storm 2 far away (subgrids 7031, 7011), storm 3 over postcode 2000 for residential risks; and the cars database
        /// for motor covers in postcode 2000
        /// </summary>
        public static readonly Lazy<ConduitService> HailHazard = new Lazy<ConduitService>(() =>
        {
            // The cars database lives in the hailaus folder under the hazard path, separate from
            // the model database, and is filled by the Execute call below.
            var cars = new ConduitService(EnumDbBrand.Sqlite, ConnectionString(Path.Combine(HazardPath, "hailaus", "cars_data_hailaus7.s3db")));
            var hazard = ModelDatabase(ModelDescriptor.HailAUS, @"
                CREATE TABLE hailaus_info_50k (event_id INTEGER, max_hail_stone_size REAL, footprint_area REAL, orientation INTEGER, lon REAL, lat REAL, l_to_w REAL, year_num INTEGER, lelr REAL, month INTEGER, day INTEGER, hour INTEGER);
                INSERT INTO hailaus_info_50k VALUES (1, 6, 500, 0, 151.21, -33.87, 2, 10, 0.1, 12, 1, 15), (2, 6, 500, 0, 140.0, -30.0, 2, 11, 0.1, 12, 2, 15), (3, 5, 500, 0, 151.0, -33.9, 2, 12, 0.1, 1, 10, 15);
                CREATE TABLE nat_grid (nat_grid INTEGER, grid_id INTEGER);
                INSERT INTO nat_grid VALUES (2308, 7);
                CREATE TABLE subgrid_evt (subgrid_id INTEGER, event_id INTEGER);
                INSERT INTO subgrid_evt VALUES (7031, 1), (7031, 2), (7033, 1), (7034, 1), (7011, 2);
                CREATE TABLE postcode_cvg (postcode INTEGER, lob_id INTEGER, event_id INTEGER, cv_ft_0 REAL, cv_ft_1 REAL, cv_ft_2 REAL);
                INSERT INTO postcode_cvg VALUES (2000, 1, 3, 0.3, 0.5, 0);");
            // The appended statements add 24 sf_distribution rows for shelter factor 'a', one for
            // each hour from 0 to 23, each with factor 0.5.
            Execute(cars, @"
                CREATE TABLE postcode_attributes (postcode INTEGER, class_1 INTEGER, class_2 INTEGER, class_3 INTEGER, class_4 INTEGER, class_1_asi REAL, class_2_asi REAL, class_3_asi REAL, class_4_asi REAL, company_adjustment REAL);
                INSERT INTO postcode_attributes VALUES (2000, 100, 100, 100, 100, 20000, 15000, 10000, 5000, 0.1);
                CREATE TABLE shelter_factor (postcode INTEGER, type_id INTEGER, sf_id TEXT);
                INSERT INTO shelter_factor VALUES (2000, 1, 'a'), (2000, 2, 'a'), (2000, 3, 'a');
                CREATE TABLE sf_distribution (sf_id TEXT, hour INTEGER, factor REAL);
                CREATE TABLE aec (postcode INTEGER, tag TEXT, num_spaces INTEGER);
                INSERT INTO aec VALUES (2000, 'mall', 200);
                CREATE TABLE aec_filling (tag TEXT, season TEXT, is_weekday INTEGER, hour INTEGER, event_chance REAL, filling REAL);
                INSERT INTO aec_filling VALUES ('mall', 'summer', 0, 15, 1, 0.5);
                CREATE TABLE aec_seasons (season TEXT, month INTEGER);
                INSERT INTO aec_seasons VALUES ('summer', 12), ('summer', 1), ('summer', 2);" +
                string.Concat(Enumerable.Range(0, 24).Select(h => $"INSERT INTO sf_distribution VALUES ('a', {h}, 0.5);")));
            // Lazy runs both scripts only on first use; a second run against the same files would
            // fail, because the tables already exist.
            return hazard;
        });
    }
}
