/*
 * Exercises LicensesAccessor against a throwaway SQLite file: the two-line text format of a
 * licence file, the refusal of keys that do not verify, and the handling of a row put straight
 * into the licenses table without verifying. Each test instance gets its own database file, built
 * by the user script in the constructor and deleted in Dispose.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Risk.Platform.Core;
using Risk.Platform.DbAccess.Accessors;
using Risk.Platform.DbAccess.Calculators;
using Risk.Platform.DbAccess.Connections;
using Xunit;

namespace Risk.Platform.Testing
{
    /// <summary>
    /// The licence check as HostCalculator.InstallLicense drives it, on a user database made by the program's script.
    /// No valid key exists here: every key below must be refused.
    /// </summary>
    public class LicenceTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance; xUnit makes a fresh class instance per test case, so no
        /// two tests share a store.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), "licence-" + Guid.NewGuid().ToString("N") + ".db");
        private readonly ConduitService _db;

        public LicenceTests()
        {
            _db = new ConduitService(EnumDbBrand.Sqlite, TestWorld.ConnectionString(_file));
            TestWorld.Execute(_db, Resource.syvavodbUser);
        }

        public void Dispose()
        {
            // Pooled SQLite connections can keep the file open, and the delete would then fail;
            // clearing the pools first releases them.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            File.Delete(_file);
        }

        [Theory]
        [InlineData("")]
        [InlineData("EXAMPLE-INSURER")]
        [InlineData("EXAMPLE-INSURER\nKEY\nMORE")]
        public void ParseLicenseRefusesTextThatIsNotTwoLines(string text)
        {
            // Covers empty text, one line and three lines; each must throw rather than hand back
            // partial values.
            Assert.Throws<FormatException>(() => LicensesAccessor.ParseLicense(text, out _, out _));
        }

        [Fact]
        public void ParseLicenseReadsTheLicenseeAndTheKey()
        {
            // Blank lines and surrounding spaces are dropped: the two non-empty lines, trimmed,
            // become the licensee and the key.
            LicensesAccessor.ParseLicense("\r\n EXAMPLE-INSURER \r\n\r\nKEY==\r\n", out var code, out var serial);
            Assert.Equal(("EXAMPLE-INSURER", "KEY=="), (code, serial));
        }

        public static TheoryData<string> UnverifiedKeys()
        {
            var linfo = new Linfo { LicenseTo = "EXAMPLE-INSURER", Countries = new() { "au" }, Version = 1, Expiry = DateTime.Now.AddYears(1) };
            // A well-formed licence body encrypted under a different pass phrase and salt, so the
            // key is valid Base64 but must still fail verification.
            var otherPassPhrase = RijndaelHelper.EncryptBytes(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(linfo)), "not the vendor's", "not the vendor's salt");
            return new TheoryData<string> { "<licence key from the vendor>", Convert.ToBase64String(new byte[64]), Convert.ToBase64String(otherPassPhrase) };
        }

        [Theory]
        [MemberData(nameof(UnverifiedKeys))]
        public void AKeyThatDoesNotVerifyIsRefusedAndNothingIsStored(string key)
        {
            var licences = new LicensesAccessor(_db);

            Assert.False(licences.AddLicense("EXAMPLE-INSURER", key, 1));
            Assert.False(licences.HasLicense("EXAMPLE-INSURER", key, 1));
            Assert.Null(licences.GetStrLinfo("au"));
            Assert.Equal(0L, TestWorld.Query(_db, "SELECT count(*) FROM licenses")[0][0]);
            licences.Dispose();
        }

        [Fact]
        public void ALicenceWrittenIntoTheStoreWithoutVerifyingIsNotReported()
        {
            // Bypasses AddLicense, so this row holds a key that was never verified; the accessor
            // must not report it.
            TestWorld.Execute(_db, "INSERT INTO licenses (license_to, license_key, version) VALUES ('EXAMPLE-INSURER', 'AAAA', 1)");
            var licences = new LicensesAccessor(_db);

            Assert.False(licences.HasLicense("EXAMPLE-INSURER", "AAAA", 1));
            Assert.Empty(licences.GetLinfoList());
            Assert.Null(licences.GetStrLinfo("au"));
            licences.Dispose();
        }
    }
}
