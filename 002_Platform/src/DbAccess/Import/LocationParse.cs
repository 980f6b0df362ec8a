/*
 * Holds the location values parsed from one input row; absent parts stay null and unparseable
 * numeric codes hold -1.
 */
using System;

namespace Risk.Platform.DbAccess.Import
{
    [Serializable()]
    public class LocationParse
    {
        public decimal? Lat;
        public decimal? Long;
        public String AddressId;
        public int? Code;
        public int? Postcode;
        public int? IcaZone;
        public int? Cresta;
        public string Country;
        public string State;
    }
}
