namespace Risk.Platform.Logic {
    /// <summary>
    /// If address resolution is defined which the address type. This should be done by inspecting
    /// the header row of incoming exposure/result data to work out which address type is to be
    /// loaded
    /// </summary>
    public enum EnumAddressType : byte {
        /// <summary>
        /// The enum's default is 0, which has no name, so an unset field is neither Gnaf nor
        /// Undefined.
        /// </summary>
        Gnaf = 1,
        Linz = 2,
        Undefined = 255
    }
}
