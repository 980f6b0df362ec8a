namespace Risk.Platform.Logic {
    /// <summary>
    /// Enumerates the ways a portfolio can be divided in a result pack output.
    /// </summary>
    public enum EnumResultPackBreakdown {
       /// <summary>
       /// Each peril appears once in the results table
       /// </summary>
       ByPeril = 1,
       /// <summary>
       /// Each portfolio appears once in the results table
       /// </summary>
       ByPortfolio = 2
    }
}
