namespace Risk.Platform.Logic
{
    /// <summary>
    /// Provides a definition of what to do when unknown resolution make an
    /// appearance in a file which is being imported. 
    /// </summary>
    public enum EnumImportUnknownMode
    {
        /// <summary>
        /// No change will be made, and records unable to be read will likely 
        /// operate like they never existed or have caused a format issue.
        /// Set in preset development.LocalImportOptions.DbImportUnknownMode
        /// </summary>
        Ignore = 0,
        /// <summary>
        /// If records are unable to be processed into the CAPave database table's eloc_portfolio's
        /// Colunms it will bedistribute the records evenly throughout the portfolio.
        /// </summary>
        DistributeToPortfolio,
        /// <summary>
        /// If a result has an unknown address or string, the result will distribute the totals across the GNAF resolutions.
        /// </summary>    
        DistributeToGnaf
    }
}
