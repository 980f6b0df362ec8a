using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Calculators
{
    /// <summary>
    /// One cover of an exposure: its sum insured and its own deductible and limit
    /// </summary>
    public class UniCover
    {
        public EnumCover CoverId;
        public decimal Value;
        /// <summary>
        /// Deductible and Limit are nullable, so a cover may carry either, both or neither.
        /// </summary>
        public decimal? Deductible;
        public decimal? Limit;
        public byte ScaleId;
        public string Currency;
    }
}
