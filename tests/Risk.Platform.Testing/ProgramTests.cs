/*
 * Starts the built program as a separate dotnet process in a temporary folder and checks its exit
 * code, its log and the files it leaves. The constructor lays out a one-item Oasis input, a
 * licence file and an oasis.json whose paths are all relative to that folder, which is why Run
 * sets the process working directory to it. With the licence refused, an Oasis run is expected to
 * exit with 1 after creating the working database but before any result file is written. Starts
 * without a mode or with a missing config must log the reason and leave the work folder empty.
 */
using System;
using System.Diagnostics;
using System.IO;
using Risk.Platform.DbAccess.Connections;
using Xunit;

namespace Risk.Platform.Testing
{
    /// <summary>
    /// The program started as a user starts it (dotnet Risk.Platform.Core.dll ...), on an external config in a temp folder.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "program-" + Guid.NewGuid().ToString("N"));
        private string Work => Path.Combine(_dir, "work");
        private string Log => Path.Combine(_dir, "run.log");

        public ProgramTests()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "input"));
            Directory.CreateDirectory(Work);
            File.WriteAllText(Path.Combine(_dir, "input", "items.csv"),
                "best_res,loc_id,lob_id,latitude,longitude,country_code,state,address_type,address_id,catchment_type,catchment_id,fine_type,fine_id,med_type,med_id,lrg_type,lrg_id,zone_type,zone_id,props\n" +
                "7,1,1,-33.87,151.21,au,NSW,,,,,,,,,,,,,\"{\"\"YearBuilt\"\":1990}\"\n");
            File.WriteAllText(Path.Combine(_dir, "input", "coverages_rf.csv"),
                "origin_file_line,peril_id,cover_id,value,deductible,scale_id,limit,currency\n1,,1,500000,,1,,AUD\n");
            File.WriteAllText(Path.Combine(_dir, "licence.txt"), "EXAMPLE-INSURER\n<licence key from the vendor>\n");
            File.WriteAllText(Path.Combine(_dir, "oasis.json"), @"{
                ""Peril"": ""Hail"", ""CountryCode"": ""au"", ""MinEventId"": 1, ""MaxEventId"": 50000, ""NumSamples"": 10,
                ""RiskPlatformData"": ""data"", ""WorkingDirectory"": ""work"", ""LicenseFile"": ""licence.txt"", ""NumRows"": 1, ""PortfolioId"": 1,
                ""ItemConduit"": { ""DbBrand"": ""FlatFileReader"", ""ConnectionString"": ""input/items.csv"" },
                ""ResultConduit"": { ""DbBrand"": ""FlatFileWriter"", ""ConnectionString"": ""work/result.csv"" } }");
        }

        public void Dispose()
        {
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            Directory.Delete(_dir, true);
        }

        private int Run(params string[] args)
        {
            // Standard output is redirected and read to the end before the wait, so a full pipe
            // buffer cannot stall the child while WaitForExit is waiting on it.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = _dir, RedirectStandardOutput = true };
            // The program's dll is taken from the test assembly's own folder; ArgumentList passes
            // each argument as one item, so no quoting is needed.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Risk.Platform.Core.dll"));
            foreach (var arg in args) start.ArgumentList.Add(arg);
            using (var process = Process.Start(start))
            {
                process.StandardOutput.ReadToEnd();
                // Gives the child two minutes; a timeout fails the test instead of letting it
                // hang.
                Assert.True(process.WaitForExit(120000));
                return process.ExitCode;
            }
        }

        [Fact]
        public void AnOasisRunCreatesTheWorkingDatabaseAndEndsAtTheLicenceRefusal()
        {
            Assert.Equal(1, Run("-o", "-c", "oasis.json", "-l", "run.log"));

            var log = File.ReadAllText(Log);
            Assert.Contains("Working directory: work", log);
            Assert.Contains("Apologies, no valid Contoso license found.", log);
            Assert.DoesNotContain("Execution successful", log);
            // The working database is created inside the work folder and holds the script's
            // version 2.6, an AUD base rate of 1 and, since the key was refused, no licence rows.
            var db = new ConduitService(EnumDbBrand.Sqlite, TestWorld.ConnectionString(Path.Combine(Work, "syvavodbAUS_v2_6.db")));
            Assert.Equal("2.6", TestWorld.Query(db, "SELECT version FROM info")[0][0]);
            Assert.Equal(1.0, TestWorld.Query(db, "SELECT rate FROM base_currency WHERE currency = 'AUD'")[0][0]);
            Assert.Equal(0L, TestWorld.Query(db, "SELECT count(*) FROM licenses")[0][0]);
            Assert.False(File.Exists(Path.Combine(Work, "result.csv")));
        }

        [Theory]
        [InlineData("-c oasis.json", "Please choose execution mode. Supported modes are: oasis")]
        [InlineData("-o -c missing.json", "Risk.Platform is not ready. Some necessary config may be missing!")]
        public void AStartWithoutModeOrConfigIsLoggedAndCreatesNothing(string args, string logged)
        {
            // The args string is split on single spaces, so no InlineData value may hold an
            // argument with a space inside it.
            Assert.Equal(1, Run((args + " -l run.log").Split(' ')));

            Assert.Contains(logged, File.ReadAllText(Log));
            // Work was created by the constructor, so an empty listing shows that neither start
            // wrote a file there.
            Assert.Empty(Directory.GetFiles(Work));
        }
    }
}
