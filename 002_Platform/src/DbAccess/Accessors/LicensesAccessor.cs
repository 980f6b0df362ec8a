using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Risk.Platform.DbAccess.Calculators;
using Risk.Platform.DbAccess.Connections;

namespace Risk.Platform.DbAccess.Accessors
{
    /// <summary>
    /// The licence check. A licence text holds two lines: the licensee code and the licence key. The key is the
    /// vendor's licence info (<see cref="Linfo"/> as JSON) encrypted with RijndaelHelper under the vendor's
    /// passphrase, which is not in this repository. A key is verified by decrypting it and finding the same
    /// licensee, the version asked for, at least one country and an expiry still ahead; every other key is refused.
    /// Only verified licences are stored (table licenses), and the stored ones are verified again when read.
    /// </summary>
    public class LicensesAccessor : AccessorBase, ILicensesAccessor
    {
        private const string LicensePassPhrase = "<LICENSE_PASSWORD>";
        private const string LicenseSalt = "<LICENSE_SALT>";

        public LicensesAccessor(ConduitService conduitService) : base(conduitService)
        {
        }

        public static void ParseLicense(string text, out string code, out string serial)
        {
            // Blank lines and surrounding whitespace, including a trailing '\r', are dropped, so
            // "\r\n" endings work; null text counts as empty and fails the two-line check.
            var lines = (text ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            if (lines.Count != 2)
                throw new FormatException("A licence holds two lines, the licensee code and the licence key; found " + lines.Count);
            code = lines[0];
            serial = lines[1];
        }

        public void UpdateLastAccess()
        {
            // No WHERE clause: every row of info is stamped.
            using (var command = DbConn.GetCommand("UPDATE info SET last_access = @now"))
            {
                CalculatorsAccessor.AddParameter(command, "@now", DateTime.Now);
                command.ExecuteNonQuery();
            }
        }

        public DateTime GetLastAccess()
        {
            using (var command = DbConn.GetCommand("SELECT last_access FROM info WHERE id = (SELECT MAX(id) FROM info)"))
            {
                var result = command.ExecuteScalar();
                // An empty table or a NULL value gives DateTime.MinValue.
                return result == null || result == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(result);
            }
        }

        public bool AddLicense(string licenseTo, string licenseKey, int version)
        {
            // Verification comes before storing, so a refused key never reaches the licenses
            // table.
            if (Verify(licenseTo, licenseKey, version) == null)
            {
                Logger.Warn("Licence refused for " + licenseTo);
                return false;
            }
            // Already stored and still valid: report success without inserting a duplicate row.
            if (HasLicense(licenseTo, licenseKey, version)) return true;
            using (var command = DbConn.GetCommand("INSERT INTO licenses (license_to, license_key, version) VALUES (@to, @key, @version)"))
            {
                CalculatorsAccessor.AddParameter(command, "@to", licenseTo);
                CalculatorsAccessor.AddParameter(command, "@key", licenseKey);
                CalculatorsAccessor.AddParameter(command, "@version", version);
                command.ExecuteNonQuery();
            }
            return true;
        }

        public bool HasLicense(string licenseTo, string licenseKey, int version)
        {
            // A stored row counts only if it matches all three values exactly and still verifies,
            // so an expired licence stops counting although its row stays in the table.
            return StoredLicenses().Any(l => l.Item1 == licenseTo && l.Item2 == licenseKey && l.Item3 == version
                                             && Verify(licenseTo, licenseKey, version) != null);
        }

        public IEnumerable<Linfo> GetLinfoList()
        {
            // Stored licences that no longer verify, such as expired ones, are skipped but not
            // deleted.
            return StoredLicenses().Select(l => Verify(l.Item1, l.Item2, l.Item3)).Where(l => l != null).ToList();
        }

        public Linfo GetLinfo(string countryCode)
        {
            // When several licences name the country, the first one returned by the unordered
            // query wins.
            return GetLinfoList().FirstOrDefault(l => l.Countries.Contains(countryCode));
        }

        public string GetLinfoTo(string countryCode)
        {
            return GetLinfo(countryCode)?.LicenseTo;
        }

        public string GetStrLinfo(string countryCode)
        {
            var linfo = GetLinfo(countryCode);
            if (linfo == null) return null;
            return $"Licensed to {linfo.LicenseTo} for {string.Join(", ", linfo.Countries)}, version {linfo.Version}, expires {linfo.Expiry:yyyy-MM-dd}";
        }

        private List<Tuple<string, string, int>> StoredLicenses()
        {
            var result = new List<Tuple<string, string, int>>();
            using (var command = DbConn.GetCommand("SELECT license_to, license_key, version FROM licenses"))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    result.Add(Tuple.Create(Convert.ToString(reader["license_to"]), Convert.ToString(reader["license_key"]),
                        Convert.ToInt32(reader["version"])));
                }
            }
            return result;
        }

        /// <summary>
        /// The licence info in the key, when the key decrypts under the vendor's passphrase to the licence of this
        /// licensee and version, names a country and has not expired; otherwise null.
        /// </summary>
        private static Linfo Verify(string licenseTo, string licenseKey, int version)
        {
            if (string.IsNullOrEmpty(licenseTo) || string.IsNullOrEmpty(licenseKey)) return null;
            try
            {
                // Any failure here (bad Base64, a key that does not decrypt, malformed JSON) lands
                // in the catch below and yields null, so a caller sees a refused licence rather
                // than an exception.
                var bytes = RijndaelHelper.DecryptBytes(Convert.FromBase64String(licenseKey), LicensePassPhrase, LicenseSalt, out var count);
                var linfo = JsonConvert.DeserializeObject<Linfo>(Encoding.UTF8.GetString(bytes, 0, count));
                if (linfo == null || linfo.LicenseTo != licenseTo || linfo.Version != version) return null;
                // Expiry is compared with local time, and a licence whose expiry equals the
                // current moment is already refused.
                if (linfo.Countries == null || linfo.Countries.Count == 0 || linfo.Expiry <= DateTime.Now) return null;
                return linfo;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
