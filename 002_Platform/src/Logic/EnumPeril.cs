namespace Risk.Platform.Logic {
    /// <summary>
    /// Enumerates all of the perils availale in Capave
    /// </summary>
    public enum EnumPeril {
        /// <summary>
        /// Structure
        /// </summary>
        Structure = -3,
        /// <summary>
        /// The default of this enum is RiverineFlood at 0, not Undefined; the combined and special
        /// cases are negative.
        /// </summary>
        MultiPeril = -2,
        Undefined = -1,
        RiverineFlood = 0,
        Bushfire = 1,
        Hail = 2,
        Quake = 3,
        Cyclone = 4,
        Volcano = 5
    }
}
