namespace Risk.Platform.DbAccess.Calculators {
    /// <summary>
    /// Characteristics of a single flood event
    /// </summary>
    internal struct FloodEventCharacteristics {
        /// <summary>
        /// Event key, the same kind of id that keys FloodPoint.Depths.
        /// </summary>
        public int EventId;
        public int BaseAri;
        public double Sequence;
    }
}
