namespace Risk.Platform.DbAccess.Calculators.Obselete
{
    /// <summary>
    /// A band being part of a cell
    /// </summary>
    internal struct CellBandChance {
        /// <summary>
        /// One instance per cell and band pair, and BandId as a byte limits band ids to 0 to 255.
        /// </summary>
        public double Chance;
        /// <summary>
        /// Cell ID that is uniquely identifies the exposure location
        /// (it's really the flattened out 2d x-y coordinate)
        /// </summary>
        public int CellId;
        /// <summary>
        /// Band ID obtained from the Database
        /// </summary>
        public byte BandId;
        /// <summary>
        /// Fraction of the band (Band is the same as one "out of 500")
        /// </summary>
        public double Fraction;
    }
}
