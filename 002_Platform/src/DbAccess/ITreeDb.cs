using System;
using System.Collections.Generic;

using Risk.Platform.EFModel;
using Risk.Platform.Logic;
using Risk.Platform.DbAccess.Import;
using Risk.Platform.DbAccess.Calculators;
using static Risk.Platform.Logic.EnumState;
using Risk.Platform.DbAccess.Accessors;

namespace Risk.Platform.DbAccess
{
    /// <summary>
    /// Theses interface defines all the database access functions for CAPave
    /// </summary>
    public interface ITreeDb
    {
        #region Persistent nodes

        /// <summary>
        /// Folder for moving to trash
        /// </summary>
        Folder TrashFolder { get; }

        /// <summary>
        /// Portfolio Pack for moveing to trash
        /// </summary>
        PortfolioPack TrashPortfolioPack { get; }

        /// <summary>
        /// Return all root level folders.
        /// A utility function to allow UI to get a list of the folders.
        /// Will not return special nodes or pseudo-nodes in the result set.
        /// </summary>
        /// <returns>A collection containing multiple Folder objects sorted by NODE_ID</returns>
        IEnumerable<Folder> GetRootFolders();

        /// <summary>
        /// Return all root level portfolio packs.
        /// A utility function to allow UI to get a list of the PortfoiloPacks.
        /// Will not return special nodes or pseudo-nodes in the result set.
        /// </summary>
        /// <returns>A collection containing multiple PortfolioPack objects sorted by NODE_ID</returns>
        IEnumerable<PortfolioPack> GetRootPortfolioPacks();

        /// <summary>
        /// Return all root level ResultPacks.
        /// A utility function to allow UI to get a list of the ResultPacks.
        /// Will not return special nodes or pseudo-nodes in the result set.
        /// </summary>
        /// <returns>A collection containing multiple ResultPack objects sorted by NODE_ID</returns>
        IEnumerable<ResultPack> GetRootResultPacks();

        /// <summary>
        /// Return all root level Comparisons.
        /// A utility function to allow UI to get a list of the Comaparisons.
        /// Will not return special nodes or pseudo-nodes in the result set.
        /// </summary>
        /// <returns>A collection containing multiple Comaparisons objects sorted by NODE_ID</returns>
        IEnumerable<Comparison> GetRootComparisons();

        /// <summary>
        /// Return all root level Structures.
        /// A utility function to allow UI to get a list of the Structures.
        /// </summary>
        /// <returns>A collection containing multiple Structures objects sorted by NODE_ID</returns>
        IEnumerable<Structure> GetRootStructures();

        /// <summary>
        /// Return all trashed results.
        /// A utility function to allow UI to get a list of trashed results.
        /// Will not return special nodes or pseudo-nodes in the result set.
        /// </summary>
        /// <returns>A collection containing multiple Result objects sorted by NODE_ID</returns>
        IEnumerable<Result> GetTrashedResults();

        /// <summary>
        /// Return all trashed structureAggregates.
        /// A utility function to allow UI to get a list of trashed structureAggregates.
        /// Will not return special nodes or pseudo-nodes in the result set.
        /// </summary>
        /// <returns>A collection containing multiple StructureAggregate objects sorted by NODE_ID</returns>
        IEnumerable<StructureAggregate> GetTrashedStructureAggregates();

        /// <summary>
        /// Change the name of a node
        /// </summary>
        /// <param name="f">The Folder node to update</param>
        /// <param name="newName">The new name to use</param>
        void UpdateName(Folder f, string newName);

        /// <summary>
        /// Change the name of a node
        /// </summary>
        /// <param name="res">The Result node to update</param>
        /// <param name="newName">The new name to use</param>
        void UpdateName(Result res, string newName);

        /// <summary>
        /// Renames a portfolio node, following the same contract as the other UpdateName overloads.
        /// </summary>
        void UpdateName(Portfolio portfolio, string newName);

        /// <summary>
        /// Change the name of a node
        /// </summary>
        /// <param name="ppack">The portfolioPack node to update</param>
        /// <param name="newName">The new name to use</param>
        void UpdateName(PortfolioPack ppack, string newName);


        /// <summary>
        /// Change the name of a node
        /// </summary>
        /// <param name="resultPack">The resultPack node to update</param>
        /// <param name="newName">The new name to use</param>
        void UpdateName(ResultPack resultPack, string newName);


        /// <summary>
        /// Change the name of a node
        /// </summary>
        /// <param name="structure">The Structure node to update</param>
        /// <param name="newName">The new name to use</param>
        void UpdateName(Structure structure, string newName);


        /// <summary>
        /// Change the name of a node
        /// </summary>
        /// <param name="structureAggregate">The StructureAggregate node to update</param>
        /// <param name="newName">The new name to use</param>
        void UpdateName(StructureAggregate structureAggregate, string newName);

        /// <summary>
        /// Change the name of a node
        /// </summary>
        /// <param name="comparison">The Comparison node to update</param>
        /// <param name="newName">The new name to use</param>
        void UpdateName(Comparison comparison, string newName);

        /// <summary>
        /// Adds a new subfolder of <paramref name="f"/>
        /// </summary>
        /// <param name="f"> New Folder name will be taken from f.NAME</param> 
        /// <returns>If successful, the <returns>Folder</returns> objct for the new child folder. Returns Null is operation fails</returns>        
        Folder AddNewFolder(Folder f);

        /// <summary>
        /// Mark a Protfilio table that has been imported from original data. 
        /// </summary>
        /// <param name="portfolio">The portfolio being operated on</param>
        /// <param name="importResults">The result structure from the import</param>
        void SetImportComplete(Portfolio portfolio, ImportCompleteOutput importResults);

        /// <summary>
        /// Mark a Structure table that has been imported from original data. 
        /// </summary>
        /// <param name="thisLevel">The structure being operated on</param>
        /// <param name="importResults">The result structure from the import</param>
        void SetImportComplete(Structure thisLevel, ImportCompleteOutput importResults);

        /// <summary>
        /// Mark a Structure's aggregation table that has been imported from original data. 
        /// </summary>
        /// <param name="structureAggregate">The StructureAggregate being operated on</param>
        /// <param name="importResults">The result structure from the import</param>
        void SetImportComplete(StructureAggregate structureAggregate, ImportCompleteOutput importResults);

        /// <summary>
        /// Adds a new PortfolioPack node, a child to the supplied parent
        /// </summary>
        /// <param name="f">The created node will be a child of this node</param>
        /// <param name="packName">New PortfolioPack node will have this name</param>
        /// <returns>Returns the new PortfolioPack node if everything goes swimmingly, null if not</returns>
        PortfolioPack AddNewPortfolioPack(Folder f, string packName);

        /// <summary>
        /// Adds a new Portfolio to the supplied parent
        /// </summary>
        /// <param name="pfPack">The created node will be a child of this node</param>
        /// <param name="creationParams">New Portfolio node will have these settings</param>
        /// <returns>Returns the new Portfolio node if everything goes swimmingly, null if not</returns>
        Portfolio AddNewPortfolio(PortfolioPack pfPack, PortfolioCreationParams creationParams);

        /// <summary>
        /// Adds a new Result node to the supplied parent
        /// </summary>
        /// <param name="parent">The created node will be a child of this node, also used to find the source data for the new result</param>
        /// <param name="peril">The peril being calculated</param>
        /// <param name="ariSettings">The ari settings to use</param>
        /// <param name="eventSetId">The id of a custom event set, or empty / null to use default</param>
        /// <returns>Returns the new Result node if everything goes swimmingly, null if not</returns>
        Result AddNewResult(Portfolio parent, CalculationParameters peril, IEnumerable<decimal> ariSettings, string eventSetId);

        /// <summary>
        /// Call once a result calculation is complete. Causes database to store any information needed about the result
        /// </summary>
        /// <param name="result"></param>
        /// <param name="calculationOutput"></param>
        void SetResultComplete(Result result, CalculationCompleteOutput calculationOutput);

        /// <summary>
        /// Adds a new result pack to the supplied parent
        /// </summary>
        /// <param name="parent">The created node will be a child of this node, also used to find the source data for the new result</param>
        /// <param name="spec">The details (what perils, which scale etc) to use in the result pack</param>
        /// <param name="ariSettings">The ari set to use</param>
        /// <returns>Returns the new ResultPack node if everything goes swimmingly, null if not</returns>
        ResultPack AddNewResultPack(Folder parent, ResultPackSpec spec, IEnumerable<decimal> ariSettings);

        /// <summary>
        /// Adds a new Structure node to the supplied folder
        /// </summary>
        /// <param name="folder">The Id of the parent folder</param>
        /// <param name="structureParams">The particulars of the new structure</param>
        /// <returns>Returns the new Structure node if everything goes swimmingly, null if not</returns>
        Structure AddNewStructure(Folder folder, EntityCreationParams structureParams);

        /// <summary>
        /// Adds a new exchange rate
        /// </summary>
        /// <param name="structure">The structure to add the exchange rate to</param>
        /// <param name="rate">The exchange rate information</param>
        void AddExchangeRate(Structure structure, CurrencyRate rate);

        /// <summary>
        /// Adds a new Comparison node to the supplied Folder
        /// </summary>
        /// <param name="parent">The created node will be a child of this node, also used to find the source data for the new result</param>
        /// <param name="spec">The specification of the comparison (which results to be used etc)</param>
        /// <returns>Returns the new Comparison node if everything goes swimmingly, null if not</returns>
        Comparison AddNewComparison(Folder parent, ComparisonSpec spec);

        /// <summary>
        /// Adds a new StructureAggregate node to the supplied Structure
        /// </summary>
        /// <param name="parent">The created node will be a child of this node, also used to find the source data for the new result</param>
        /// <param name="resultsToAdd">Results that are being aggregated to create this structureAggregate result</param>
        /// <param name="structureAggregateCreationParams">The parameters for the aggregation operation</param>
        /// <returns>Returns the new StructureAggregate node if everything goes swimmingly, null if not</returns>
        StructureAggregate AddNewStructureAggregate(Structure parent, IEnumerable<Result> resultsToAdd, StructureAggregateCreationParams structureAggregateCreationParams);

        /// <summary>
        /// Adds a new StructureAggregate node to the supplied Structure
        /// </summary>
        /// <param name="parent">The created node will be a child of this node, also used to find the source data for the new result</param>
        /// <param name="structAggsToAdd">StructureAggregates that are being aggregated to create this structureAggregate result</param>
        /// <param name="structureAggregateCreationParams">The parameters for the aggregation operation</param>
        /// <returns>Returns the new StructureAggregate node if everything goes swimmingly, null if not</returns>
        StructureAggregate AddNewStructureAggregate(Structure parent, IEnumerable<StructureAggregate> structAggsToAdd, StructureAggregateCreationParams structureAggregateCreationParams);

        /// <summary>
        /// Adds a new StructureAggregate node to the supplied Structure, used for importing existing results
        /// </summary>
        /// <param name="parent">The created node will be a child of this node, also used to find the source data for the new result</param>
        /// <param name="structureAggregateCreationParams">The parameters for the aggregation operation</param>
        /// <returns>Returns the new StructureAggregate node if everything goes swimmingly, null if not</returns>
        StructureAggregate AddNewImportedStructureAggregate(Structure parent, StructureAggregateCreationParams structureAggregateCreationParams);

        /// <summary>
        /// Call once a result pack calculation is complete. Causes database to store any information needed about the result
        /// </summary>
        /// <param name="resultPack">The resultPack to update status info on</param>
        /// <param name="calculationOutput">Information about the calculation result</param>
        void SetResultPackComplete(ResultPack resultPack, CalculationCompleteOutput calculationOutput);

        /// <summary>
        /// Call once a structureAggregate calculation is complete. Causes database to store any information needed about the result
        /// </summary>
        /// <param name="structureAggregate">The structureAggregate to update status info on</param>
        /// <param name="calculationOutput">Information about the calculation result</param>
        void SetStructureAggregateComplete(StructureAggregate structureAggregate, CalculationCompleteOutput calculationOutput);


        /// <summary>
        /// Call once a structureAggregate calculation is complete. Causes database to store any information needed about the result
        /// </summary>
        /// <param name="structureAggregate">The structureAggregate to update status info on</param>
        /// <param name="importOutput">Information about the calculation result</param>
        void SetStructureAggregateComplete(StructureAggregate structureAggregate, ImportCompleteOutput importOutput);

        /// <summary>
        /// Method to move a folder its parent.
        /// A utility function to allow UI to re-parent a node to a new position.
        /// </summary>
        /// <param name="folderToMove">Folder to be moved</param>        
        /// <param name="destFolder">If successful, the destFolder passed in parpam</param>   
        void Move(Folder folderToMove, Folder destFolder);

        /// <summary>
        /// Method to move a PortfolioPack its parent.
        /// A utility function to allow UI to re-parent a node to a new position.
        /// </summary>
        /// <param name="portfolioPackToMove">PortfolioPack to be moved</param>        
        /// <param name="destFolder">If successful, the destFolder passed in parpam</param>                      
        void Move(PortfolioPack portfolioPackToMove, Folder destFolder);

        /// <summary>
        /// Method to move a ResultPack its parent.
        /// A utility function to allow UI to re-parent a node to a new position.
        /// </summary>
        /// <param name="resultPackToMove">ResultPack to be moved</param>        
        /// <param name="destFolder">If successful, the destFolder passed in parpam</param>                     
        void Move(ResultPack resultPackToMove, Folder destFolder);

        /// <summary>
        /// Method to move a Comparison its parent.
        /// A utility function to allow UI to re-parent a node to a new position.
        /// </summary>
        /// <param name="comparisonNodeToMove">Comparison to be moved</param>        
        /// <param name="destFolder">If successful, the destFolder passed in parpam</param>                   
        void Move(Comparison comparisonNodeToMove, Folder destFolder);

        /// <summary>
        /// Method to move a Structure its parent.
        /// A utility function to allow UI to re-parent a node to a new position.
        /// </summary>
        /// <param name="structureToMove">Structure to be moved</param>        
        /// <param name="destFolder">If successful, the destFolder passed in parpam</param>  
        void Move(Structure structureToMove, Folder destFolder);

        /// <summary>
        /// Unlike the other Move overloads, a portfolio moves into a PortfolioPack rather than a
        /// Folder, matching AddNewPortfolio, which creates portfolios under a pack.
        /// </summary>
        void Move(Portfolio portfolioToMove, PortfolioPack destPortfolioPack);

        /// <summary>
        /// Checks to see if <paramref name="subtreeBase"/> is allowed to be moved to the trash
        /// </summary>
        /// <typeparam name="T">The type of node</typeparam>
        /// <param name="subtreeBase">The root node of the tree to be checked</param>
        /// <returns>True if permitted, False if not</returns>
        bool IsOkToTrash<T>(T subtreeBase);

        /// <summary>
        /// Delete a result pack from the databases folder and all the results contained within the result pack #TT-122
        /// </summary>
        /// <param name="resultPack">The result pack to delete</param>
        void Delete(ResultPack resultPack);

        /// <summary>
        /// Delete a comparison from the databases folder #TT-122
        /// </summary>
        /// <param name="comparison">The comparison to delete</param>
        void Delete(Comparison comparison);

        /// <summary>
        /// Delete a structure from the databases folder and all the results contained within the structure #TT-122
        /// </summary>
        /// <param name="structure">The structure to delete</param>
        void Delete(Structure structure);

        /// <summary>
        /// Deletes a single StructureAggregate node, such as one made by AddNewStructureAggregate
        /// or AddNewImportedStructureAggregate.
        /// </summary>
        void Delete(StructureAggregate structureAggregate);

        /// <summary>
        /// Delete a result from the databases folder and from any result packs containing it
        /// </summary>
        /// <param name="result">The result to delete</param>
        void Delete(Result result);

        /// <summary>
        /// Delete a portfolio from the databases folder
        /// </summary>
        /// <param name="portfolio">The portfolio to delete</param>
        void Delete(Portfolio portfolio);

        /// <summary>
        /// Delete a portfolio pack from the databases folder and all the portfolios contained within the portfolio pack
        /// </summary>
        /// <param name="portfolioPack">The portfolio pack to delete</param>
        void Delete(PortfolioPack portfolioPack);

        /// <summary>
        /// Delete a folder from the databases folder
        /// </summary>
        /// <param name="folder">The folder to delete</param>
        void Delete(Folder folder);

        /// <summary>
        /// Update the breakdown mode and refresh a result pack's status
        /// </summary>
        /// <param name="resultPack">The ResultPack to update</param>
        /// <param name="breakdown">The new breakdown mode</param>
        void UpdateBreakdownId(ResultPack resultPack, EnumResultPackBreakdown breakdown);

        /// <summary>
        /// Sets the settings for a result.
        /// The settings file can be read from NodeSettings in but should only be set here.
        /// </summary>
        /// <param name="thisLevel">The result node where the settings should be stored</param>
        /// <param name="json">The settings in text / json format</param>
        void UpdateSettings(Result thisLevel, string json);

        /// <summary>
        /// Sets the settings for a result pack.
        /// The settings file can be read from NodeSettings in but should only be set here.
        /// </summary>
        /// <param name="thisLevel">The result pack node where the settings should be stored</param>
        /// <param name="json">The settings in text / json format</param>
        void UpdateSettings(ResultPack thisLevel, string json);

        /// <summary>
        /// Sets the flag for removing this result from results
        /// </summary>
        /// <param name="result">The result db row to update</param>
        /// <param name="newState">True if the node is to be trashed, false if it is to be restored</param>
        void SetResultTrashFlag(Result result, bool newState);


        /// <summary>
        /// Same flag as the Result overload, where true trashes the aggregate and false restores
        /// it. IsOkToTrash reports whether trashing is permitted, and this method takes only the
        /// flag.
        /// </summary>
        void SetResultTrashFlag(StructureAggregate structureAggregate, bool newState);


        /// <summary>
        /// Change the status of a single results node
        /// </summary>
        /// <param name="result">The result to save to</param>
        /// <param name="newStatus">New result status</param>
        void SetStatus(Result result, EnumState newStatus);

        /// <summary>
        /// Sets the LOSSES_TABLE_NAME property for a result row
        /// </summary>
        /// <param name="res"></param>
        /// <param name="lossTableName">The name parsed as a parameter for this method</param>
        void SetResultTableName(Result res, string lossTableName);

        /// <summary>
        /// Change the status of a single pportfolio node
        /// </summary>
        /// <param name="pportfolio">The pportfolio to save to</param>
        /// <param name="newStatus">New  status</param>
        void SetStatus(Portfolio pportfolio, EnumState newStatus);

        /// <summary>
        /// Change the status of a single resultPack node
        /// </summary>
        /// <param name="resultPack">The resultPack to save to</param>
        /// <param name="newStatus">New  status</param>
        void SetStatus(ResultPack resultPack, EnumState newStatus);

        /// <summary>
        /// Change the status of a single comparison node
        /// </summary>
        /// <param name="comparison">The comparison to save to</param>
        /// <param name="newStatus">New  status</param>
        void SetStatus(Comparison comparison, EnumState newStatus);

        /// <summary>
        /// Change the status of a single structure node
        /// </summary>
        /// <param name="structure">The structure to save to</param>
        /// <param name="newStatus">New  status</param>
        void SetStatus(Structure structure, EnumState newStatus);

        /// <summary>
        /// Change the status of a single structureAggregate node
        /// </summary>
        /// <param name="structureAggregate">The structureAggregate to save to</param>
        /// <param name="newStatus">New  status</param>
        void SetStatus(StructureAggregate structureAggregate, EnumState newStatus);

        /// <summary>
        /// Re-loads all the data for this context from the database
        /// </summary>
        void Refresh();

        /// <summary>
        /// Gets the result with the specified key from the db, does not do a db round trip for reference data such as peril definitions
        /// </summary>
        /// <param name="resId">Primary key of the result to load</param>
        Result GetResult(int resId);

        /// <summary>
        /// Gets the portfolio with the specified key from the db, does not do a db round trip for reference data such as country definitions
        /// </summary>
        /// <param name="pfId">Primary key of the portfolio to load</param>
        Portfolio GetPortfolio(int pfId);

        /// <summary>
        /// Sets the settings for a structureAggregate.
        /// The settings file can be read from NodeSettings in but should only be set here.
        /// </summary>
        /// <param name="structureAggregate">The structureAggregate node where the settings should be stored</param>
        /// <param name="json">The settings in text / json format</param>
        void UpdateSettings(StructureAggregate structureAggregate, string json);

        /// <summary>
        /// Currency is a currency code, and newVal is the rate stored for it on this result.
        /// </summary>
        void UpateCurrencyRate(Result result, string currency, double newVal);

        /// <summary>
        /// Sets the rate of one currency code on a result pack.
        /// </summary>
        void UpateCurrencyRate(ResultPack resultPack, string currency, double newVal);

        /// <summary>
        /// Changes the rate of one currency code on a structure, whereas AddExchangeRate adds a
        /// whole CurrencyRate.
        /// </summary>
        void UpateCurrencyRate(Structure structure, string currency, double newVal);

        /// <summary>
        /// Records an AvailableTableInfo, such as one returned by CreateUniLossSummaries, against
        /// the result.
        /// </summary>
        void UpdateAvailableInfo(Result result, AvailableTableInfo availableTableInfo);
        /// <summary>
        /// Records an AvailableTableInfo against a structure aggregate.
        /// </summary>
        void UpdateAvailableInfo(StructureAggregate result, AvailableTableInfo availableTableInfo);

        /// <summary>
        /// conversionRate goes with the new currency for structures, results and result packs.
        /// </summary>
        void SetNewBaseCurrency(Structure structure, string newCurrency, double conversionRate);
        void SetNewBaseCurrency(Result result, string newCurrency, double conversionRate);
        void SetNewBaseCurrency(ResultPack resultPack, string newCurrency, double conversionRate);
        /// <summary>
        /// The Portfolio overload takes no conversionRate, unlike the other SetNewBaseCurrency
        /// overloads.
        /// </summary>
        void SetNewBaseCurrency(Portfolio portfolio, string newCurrency);

        /// <summary>
        /// Takes one resolution per call, so dropping several tables needs one call each.
        /// </summary>
        void DeleteAvailableTable(Result thisLevel, EnumResolution resToDelete);
        void DeleteAvailableTable(StructureAggregate thisLevel, EnumResolution resToDelete);

        #endregion // Persistent nodes
    }
}
