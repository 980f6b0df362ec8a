/*
 * Bundles a calculation's peril with its year set, year count and reference depths into one value.
 */
namespace Risk.Platform.Logic
{
    /// <summary>
    /// Object to hold.
    /// </summary>
    public struct CalculationParameters {
        public EnumPeril Peril;
        public int YearSetId;
        public int NumYears;
        public int RefDepths;

        /// <summary>
        /// Argument order differs from field order: referenceDepths comes second but is stored in
        /// RefDepths.
        /// </summary>
        public CalculationParameters(EnumPeril peril, int referenceDepths, int yearSetId, int numYears) {
            Peril = peril;
            YearSetId = yearSetId;
            NumYears = numYears;
            RefDepths = referenceDepths;
        }
    }
}
