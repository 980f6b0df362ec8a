namespace Risk.Platform.Logic {
    /// <summary>
    /// typed enums for type safety
    /// values are explicitly assigned for readability although the enum values should be automatically assigned
    /// </summary>
    public enum EnumResolution : byte {
        Address = 0,
        Postcode = 1,
        Cresta = 2,
        IcaZone = 3,
        /// <summary>
        /// An alias, not a separate value: 3 may print as either name.
        /// </summary>
        ICA = IcaZone,
        Catchment = 4,
        State = 5,
        Ccd = 6,
        LatLong = 7,
        Latitude = 8,
        Longitude = 9,
        Code = 10,
        Todofuken = 11,//Prefectures
        Shikuchoson = 12, //Cities. Used to be EnumResolution.WoeCode
        VolcanoGrid = 13,
        Country = 14,
        BeeHive = 15,
        Ward = 16,
        Territory = 17,
        Region = 18,
        /// <summary>
        /// Sentinels sit at the top of the byte range, clear of the levels counted up from zero.
        /// </summary>
        Undefined = 255,
        LocId = 254,
        All = 253
    }
}
