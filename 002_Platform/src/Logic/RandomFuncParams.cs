namespace Risk.Platform.Logic
{
    /// <summary>
    /// Identifies one random stream of the loss model: the location, cover, line of business and event it is drawn for,
    /// under a peril, region and seed. IterationRestriction selects a separate stream for the same identity.
    /// Draw counts the blocks taken from the stream so far.
    /// </summary>
    internal class RandomFuncParams
    {
        /// <summary>
        /// A null LocId hashes the same as an empty one.
        /// </summary>
        public string LocId;
        public EnumCover CoverId;
        public EnumLineOfBusiness LobId;
        public int EventId;
        public EnumPeril Peril;
        public string Region;
        public int Seed;
        /// <summary>
        /// Only the low 16 bits reach the counter, so restrictions differing only above bit 15
        /// share a stream.
        /// </summary>
        public int IterationRestriction;
        /// <summary>
        /// The constructor leaves Draw at zero, so every new instance starts at the first block of
        /// its stream.
        /// </summary>
        public uint Draw;

        public RandomFuncParams(string locId, EnumCover coverId, EnumLineOfBusiness lobId, int eventId, EnumPeril peril,
            string region, int seed, int iterationRestriction = 0)
        {
            LocId = locId;
            CoverId = coverId;
            LobId = lobId;
            EventId = eventId;
            Peril = peril;
            Region = region;
            Seed = seed;
            IterationRestriction = iterationRestriction;
        }

        public RandomFuncParams Clone()
        {
            // The fields are value types or strings, so the clone's Draw can advance without
            // touching the original.
            return (RandomFuncParams)MemberwiseClone();
        }
    }
}
