namespace Risk.Platform.Logic {
    /// <summary>
    /// available node states, not exhaustive due to non-persistent states
    /// </summary>
    public enum EnumState {
        /// <summary>
        /// Negative values mark states that are not usable as they stand. Empty is 0 and the
        /// default, and the positive values run from Ready upward.
        /// </summary>
        Deleted = -4,
        Failed = -3,
        NotAvailable = -2,
        Locked = -1,
        Empty = 0,
        Ready = 1,
        HasResults = 2,
        HasMultiPerilResults = 3,
        CalculationInProgress = 4,
        CalculationCancelled = 5
    }
}
