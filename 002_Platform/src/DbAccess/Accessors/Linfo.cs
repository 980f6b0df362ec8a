using System;
using System.Collections.Generic;

namespace Risk.Platform.DbAccess.Accessors
{
    /// <summary>
    /// The licence info that the vendor encrypts into a licence key: the licensee, the countries licensed,
    /// the licence version and the expiry date.
    /// </summary>
    public class Linfo
    {
        public string LicenseTo;
        public List<string> Countries;
        public int Version;
        /// <summary>
        /// Verify refuses a licence once this is at or before the current local time.
        /// </summary>
        public DateTime Expiry;
    }
}
