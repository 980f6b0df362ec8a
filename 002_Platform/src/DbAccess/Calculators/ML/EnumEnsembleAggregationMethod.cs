namespace Risk.Platform.DbAccess.Calculators.ML {

    /// <summary>
    /// Enumerates the ways the predictions of an ensemble's members are combined.
    /// These enum values directly correspond to the integer encoding stored in text models saved by XGBoost.
    /// Do not change them!
    /// </summary>
    public enum EnumEnsembleAggregationMethod {
        /// <summary>
        /// An integer outside 0 to 2 that is read from a model casts to an unnamed value here.
        /// </summary>
        Average = 0,
        MajorityVote = 1,
        WeightedAverage = 2
    }
}
