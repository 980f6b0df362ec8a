using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Risk.Platform.DbAccess.Calculators.Host;
using Risk.Platform.DbAccess.Connections;

namespace Risk.Platform.Logic
{
    /// <summary>
    /// The installed country and peril databases and the conduits that reach them.
    /// In embedded mode every conduit points straight at its own SQLite database, so table names carry no database prefix.
    /// </summary>
    public static class Countries
    {
        /// <summary>
        /// Keyed by country code followed by the peril's number, e.g. "au" with peril 3 gives
        /// "au3"; all three members build the key the same way.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> SupplementalDbs = new ConcurrentDictionary<string, string>();

        public static bool EmbeddedMode;

        public static HashSet<string> InstalledDb = new HashSet<string>();

        public static ConduitService SharedDatabaseConduit;

        public static ConduitService PerilsDatabaseConduit;

        public static readonly ConcurrentDictionary<ModelDescriptor, ConduitService> PerilsDependentDatabaseConduits =
            new ConcurrentDictionary<ModelDescriptor, ConduitService>();

        /// <summary>
        /// Database of each country's shared tables, by country code; empty in embedded mode
        /// </summary>
        public static readonly Dictionary<string, string> ModelDb = new Dictionary<string, string>
        {
            { "au", string.Empty }, { "nz", string.Empty }, { "jp", string.Empty }
        };

        public static void SetSuplementalPerilDatabase(string countryCode, EnumPeril peril, string databaseName)
        {
            // A later call for the same country and peril replaces the database set earlier.
            SupplementalDbs[countryCode + (int)peril] = databaseName;
        }

        public static bool HasSupplementalDb(EnumPeril peril, string countryCode)
        {
            return SupplementalDbs.ContainsKey(countryCode + (int)peril);
        }

        /// <summary>
        /// Prefix that puts a table name in the peril's database, separator included
        /// </summary>
        public static string ModelDbName(EnumPeril peril, string countryCode)
        {
            // Embedded conduits open the peril's own database, so a prefix would point a name at
            // the wrong one.
            if (EmbeddedMode) return string.Empty;
            // A supplemental database wins over the country's shared one and only its file name
            // counts: "C:\data\au_flood.db" gives "au_flood..". A country missing from ModelDb
            // throws KeyNotFoundException.
            return (SupplementalDbs.TryGetValue(countryCode + (int)peril, out var db) ? Path.GetFileNameWithoutExtension(db) : ModelDb[countryCode]) + "..";
        }
    }
}
