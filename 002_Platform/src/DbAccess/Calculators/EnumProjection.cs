namespace Risk.Platform.DbAccess.Calculators
{
    /// <summary>
    /// Projection system
    /// </summary>
    internal enum EnumProjection {
        /// <summary>
        /// Latitude-Longitude
        /// </summary>
        LatLong,
        /// <summary>
        /// Universal Transverse Mercator
        /// </summary>
        Utm,
        /// <summary>
        /// Australian map-plane coordinates
        /// </summary>
        Epsg27200
    }
}
