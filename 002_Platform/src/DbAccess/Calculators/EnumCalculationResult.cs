namespace Risk.Platform.DbAccess.Calculators {
    /// <summary>
    /// Outcome codes of a calculation, all errors are negative numbers
    /// </summary>
    public enum EnumCalculationResult {
        /// <summary>
        /// Only Success is positive, so any value below zero means failure.
        /// </summary>
        Success = 1,
        NotReady = -2,
        Invalid = -3,
        NotLicensed = -5,
        Cancelled = -20,
        DatabaseException = -30,
        GeneralException = -31
    }
}
