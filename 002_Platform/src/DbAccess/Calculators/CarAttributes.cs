/*
 * Plain data for car exposure: extra car spaces tagged by name, and per-postcode counts, age-class
 * lists, a total and shelter keys.
 */
using System.Collections.Generic;
namespace Risk.Platform.DbAccess.Calculators
{
    /// <summary>
    /// Car years data structure
    /// </summary>
    ///
    internal struct AdditionalCarspaces
    {
        public string Tag;
        public int    NumSpaces;
    }

    internal struct CarPostcodeAttributes {
        public float CompanyAdjustment;
        public List<int> NumAgeClass;
        public int NumTotal;
        public List<float> AgeClassAsi;
        public float Tsi;
        public List<string> ShelterKeys;
    }
}
