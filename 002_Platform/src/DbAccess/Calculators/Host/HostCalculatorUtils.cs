namespace Risk.Platform.DbAccess.Calculators.Host {
    /// <summary>
    /// Helpers supplied by the host of a calculation
    /// </summary>
    public interface HostCalculatorUtils {
        /// <summary>
        /// The host owns the mapping from event to year, and calculators call this rather than
        /// deriving the year themselves.
        /// </summary>
        int EventToYear(int eventID);
    }
}
