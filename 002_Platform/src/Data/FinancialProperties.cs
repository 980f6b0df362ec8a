using Risk.Platform.Logic;

namespace Risk.Platform.Data
{
    /// <summary>
    /// Deductible and limit of a whole exposure, applied by cover or by site
    /// </summary>
    public class FinancialProperties
    {
        /// <summary>
        /// Null means no deductible or limit is set. DeductibleType and LimitType say whether each
        /// one applies per cover or per site.
        /// </summary>
        public decimal? Deductible;
        public decimal? Limit;
        public EnumDeductibleLimitType DeductibleType;
        public EnumDeductibleLimitType LimitType;
    }
}
