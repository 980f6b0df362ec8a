/*
 * Declares license storage access: recording and reading a last-access time, adding a versioned
 * license key, and looking up license info for a country code.
 */
using System;
using System.Collections.Generic;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Accessors {
    public interface ILicensesAccessor {
        void UpdateLastAccess();
        DateTime GetLastAccess();
        bool AddLicense(string licenseTo, string licenseKey, int version);
        IEnumerable<Linfo> GetLinfoList();
        Linfo GetLinfo(string countryCode);
        string GetLinfoTo(string countryCode);
        string GetStrLinfo(string countryCode);
        void Dispose();
    }
}
