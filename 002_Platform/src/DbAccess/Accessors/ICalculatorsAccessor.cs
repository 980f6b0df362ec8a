using Risk.Platform.Logic;
using System;
using System.Collections.Generic;

namespace Risk.Platform.DbAccess.Accessors
{
    /// <summary>
    /// EnumExposureTableCreationMode control the type of exposure table being created, given two different scopes.
    /// This includes all the default tables (portfolio, reference etc) that exist for every portfolio, and the
    /// filtered tables (exposure and included locations) that only exist when the user has specifed this to be
    /// important in their loss results.
    /// </summary>
    public enum EnumExposureTableCreationMode {
        /// <summary>
        /// The normal table the user wants it to be called given their specified resolution choice
        /// </summary>
        Normal,
        /// <summary>
        /// ST21-86: Used to create a table which is used internall to perform exposure filtering.
        /// The filter table will already exist, so this forces the tool to use a merge table and name it as normalTableName
        /// </summary>
        Unknown,
        /// <summary>
        /// ST22-37: Used when SLT flooding results have to be created from an event set which doesn't contain sub-basins.
        /// To make this work, this version of the code locates the original event loss (created from an event set with 
        /// sub-basins on the fly), and then uses that to populate the event loss table which will the results used for 
        /// producing summaries etc.
        /// </summary>
        Fallback,
    }

    /// <summary>
    /// Provides methods to get access to the university toolkit database used for network calculations
    /// </summary>
    public interface ICalculatorsAccessor : IDisposable {
        /// <summary>
        /// Returns a table name as a string, the form that FlushLosses and DeleteUniLossTables take
        /// as tableName.
        /// </summary>
        string CreateUniLossTables(string resultsTag);
        void DeleteUniLossTables(string tableName);

        /// <summary>
        /// Summaries draw on both a loss table and an exposure table, so both must exist before
        /// this is called.
        /// </summary>
        List<AvailableTableInfo> CreateUniLossSummaries(string lossTable, string exposureTable, string countryCode, List<EnumResolution> summariesToGenerate);

        /// <summary>
        /// Writes a batch of buffered losses into tableName.
        /// </summary>
        void FlushLosses(UniLossBuffer batchLosses, string tableName);

        /// <summary>
        /// Lists the currencies found in an exposure table, in a form that can be passed to
        /// RetrieveRates.
        /// </summary>
        List<string> ExposureCurrencyList(string exposureTableName);
        List<string> StructureCurrencyList(int structureId);

        /// <summary>
        /// Returns rates for the listed currencies relative to baseCurrency.
        /// </summary>
        List<CurrencyRate> RetrieveRates(List<string> currencies, string baseCurrency);

        /// <summary>
        /// Returns one currency code for the exposure table, such as a base currency for
        /// RetrieveRates.
        /// </summary>
        string MostUsedCurrency(string exposureTableName);
    }
}
