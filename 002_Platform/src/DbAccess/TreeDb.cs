/*
 * Stores and queries a tree of folders, portfolio packs, portfolios, results, result packs,
 * comparisons, structures and structure aggregates through one entity context held in _mpEntities.
 * Most public methods either build a query or change the entities passed to them and then call
 * SaveChanges at once, so each call commits its own change. That only works if the passed entities
 * are tracked by the current context. Folders nest through Parent and InverseParent, and most
 * other nodes hang off a Folder or sit at root when it is null. IsOkToTrash walks parent links
 * through the IsAncestorOf overloads to stop a subtree being trashed while nodes outside it still
 * reference it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Risk.Platform.Logic;
using Risk.Platform.DbAccess.Calculators;
using Risk.Platform.DbAccess.Import;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.EFModel;
using Newtonsoft.Json;
using Risk.Platform.DbAccess.Accessors;

namespace Risk.Platform.DbAccess
{
    /// <summary>
    /// Every mutating method works on the same context, so the entities callers pass in should come
    /// from queries on this instance, and be re-fetched after Refresh.
    /// </summary>
    public class TreeDb : ITreeDb
    {
        /// <summary>
        /// Kept so Refresh can build a fresh context against the same database.
        /// </summary>
        private readonly string _curEntityConnectionString;
        /// <summary>
        /// Replaced by Refresh, so entities loaded before a Refresh belong to the old context and
        /// their later edits are not saved by this one.
        /// </summary>
        private MultiPerilEntities _mpEntities;

        /// <summary>
        /// Marker written into Description to identify the trash folder and the trash portfolio
        /// pack; both lookups match it with Contains, so any description containing it counts.
        /// </summary>
        private const string TrashHash = "(#*&TrashFolder@#*&$SJHDKJASD}{}{}][}{<>,.?><(Q#*siuadfzjke";
        /// <summary>
        /// Cap applied by NotLongerThanNodeLength to names and labels of new packs, comparisons,
        /// structures and completed results.
        /// </summary>
        public const int MaxNodeNameLength = 50;
        
        public TreeDb(ConduitService conServ)
        {
            _curEntityConnectionString = conServ.ConnectionString;
            _mpEntities = new MultiPerilEntities(_curEntityConnectionString);
        }
        /// <summary>
        /// Truncates rather than rejects: a 60-character name keeps its first 50 characters, and a
        /// name of 50 or fewer is returned unchanged. The input must not be null, since Length is
        /// read first.
        /// </summary>
        private string NotLongerThanNodeLength(string input)
        {
            if(input.Length <= MaxNodeNameLength)
                return input;
            return input.Substring(0, MaxNodeNameLength);
        }
        /// <summary>
        /// The enum is stored as its integer value; the StructureAggregate, ResultPack and
        /// Comparison overloads below work the same way.
        /// </summary>
        public void SetStatus(Structure structure, EnumState newStatus)
        {
            structure.StateId = (int?)newStatus;
            _mpEntities.SaveChanges();
        }
        public void SetStatus(StructureAggregate structureAggregate, EnumState newStatus)
        {
            structureAggregate.StateId = (int?)newStatus;
            _mpEntities.SaveChanges();
        }
        /// <summary>
        /// Drops every tracked entity and pending change by replacing the context; nothing is saved
        /// first.
        /// </summary>
        public void Refresh()
        {
            _mpEntities = new MultiPerilEntities(_curEntityConnectionString);
        }
        public Folder TrashFolder
        {
            get
            {
                // SingleOrDefault returns null when no folder carries the marker, which triggers
                // the creation below, and throws if more than one does.
                Folder res = _mpEntities.Folders.SingleOrDefault(f => f.Description.Contains(TrashHash));
                if(res == null)
                {
                    // Created without a parent, so it sits at root; GetRootFolders filters it out
                    // by Id.
                    res = new Folder {Description = TrashHash, Name = "Trash", Date = DateTime.Now};
                    _mpEntities.Folders.Add(res);
                    // Saved at once so the new folder gets its Id and later lookups find it
                    // instead of creating another.
                    _mpEntities.SaveChanges();
                }
                return res;
            }
        }
        public PortfolioPack TrashPortfolioPack
        {
            get
            {
                // Same find-or-create rule as TrashFolder, applied to portfolio packs; a pack with
                // no Folder is root-level, so GetRootPortfolioPacks excludes this one by Id.
                PortfolioPack res = _mpEntities.PortfolioPacks.SingleOrDefault(pp => pp.Description.Contains(TrashHash));
                if(res == null)
                {
                    res = new PortfolioPack { Description = TrashHash, Name = "Trash", Date = DateTime.Now };
                    _mpEntities.PortfolioPacks.Add(res);
                    _mpEntities.SaveChanges();
                }
                return res;
            }
        }
        public IEnumerable<Folder> GetRootFolders()
        {
            // Returns a deferred query that runs when enumerated. Resolving TrashFolder for the Id
            // filter can itself create and save the trash folder if it does not exist yet.
            return _mpEntities.Folders.Where(f => f.Parent == null && f.Id != TrashFolder.Id);
        }
        /// <summary>
        /// Root packs are those with no Folder, minus the trash pack, whose lookup can create it on
        /// first use.
        /// </summary>
        public IEnumerable<PortfolioPack> GetRootPortfolioPacks()
        {
            return _mpEntities.PortfolioPacks.Where(p => p.Folder == null && p.Id != TrashPortfolioPack.Id);
        }
        /// <summary>
        /// Unlike folders and portfolio packs, no trash entry is filtered out here, nor for root
        /// comparisons and structures below.
        /// </summary>
        public IEnumerable<ResultPack> GetRootResultPacks()
        {
            return _mpEntities.ResultPacks.Where(r => r.Folder == null);
        }
        public IEnumerable<Comparison> GetRootComparisons()
        {
            return _mpEntities.Comparisons.Where(r => r.Folder == null);
        }
        public IEnumerable<Structure> GetRootStructures()
        {
            return _mpEntities.Structures.Where(r => r.Folder == null);
        }
        public IEnumerable<Result> GetTrashedResults()
        {
            // ToList runs the query now, so the caller gets a fixed snapshot rather than a
            // deferred query like the root getters.
            return _mpEntities.Results.Where(r=>r.IsInTrash).ToList();
        }
        public IEnumerable<StructureAggregate> GetTrashedStructureAggregates()
        {
            // Materialised at once, like GetTrashedResults; IsInTrash is the flag set by
            // SetResultTrashFlag.
            return _mpEntities.StructureAggregates.Where(sa=>sa.IsInTrash).ToList();
        }
        /// <summary>
        /// No length cap is applied here or in the other UpdateName overloads, unlike the creation
        /// methods that use NotLongerThanNodeLength.
        /// </summary>
        public void UpdateName(Folder f, string newName)
        {
            f.Name = newName;
            _mpEntities.SaveChanges();
        }
        public void UpdateName(Result res, string newName)
        {
            // Results and portfolios keep their display name in Label; the other node types use
            // Name.
            res.Label = newName;
            _mpEntities.SaveChanges();
        }
        public void UpdateName(Portfolio portfolio, string newName)
        {
            portfolio.Label = newName;
            _mpEntities.SaveChanges();
        }
        public void UpdateName(PortfolioPack ppack, string newName)
        {
            ppack.Name = newName;
            _mpEntities.SaveChanges();
        }
        public void UpdateName(ResultPack resultPack, string newName)
        {
            resultPack.Name = newName;
            _mpEntities.SaveChanges();
        }
        public void UpdateName(Comparison comparison, string newName)
        {
            comparison.Name = newName;
            _mpEntities.SaveChanges();
        }
        public void UpdateName(Structure structure, string newName)
        {
            structure.Name = newName;
            _mpEntities.SaveChanges();
        }
        public void UpdateName(StructureAggregate structureAggregate, string newName)
        {
            structureAggregate.Name = newName;
            _mpEntities.SaveChanges();
        }
        public Folder AddNewFolder(Folder f)
        {
            // Every new folder starts as "untitled"; callers rename it through UpdateName.
            Folder newFolder = new Folder { Name = "untitled", Date = DateTime.Now };
            // Adding to the parent's InverseParent (its children) makes the new folder a child;
            // with no parent it is added to the set directly and becomes a root folder.
            if(f != null)
                f.InverseParent.Add(newFolder);
            else
               _mpEntities.Folders.Add(newFolder);
            _mpEntities.SaveChanges();
            return newFolder;
        }
        public void SetImportComplete(Portfolio portfolio, ImportCompleteOutput importResults)
        {
            // Seconds are truncated by the int cast, so 12.7 seconds is stored as 12.
            portfolio.ImportDuration = (int?) importResults.ImportDuration.TotalSeconds;
            portfolio.NoRows = importResults.NoRowsImported;
            portfolio.StateId = (int)EnumState.Imported;
            portfolio.ResolutionId = (byte) importResults.ImportedResolution;
            portfolio.ExposureTableName = importResults.ReferenceTableName;
            // Tag is derived from the portfolio's own Id, which exists because AddNewPortfolio
            // saved the portfolio before import.
            portfolio.Tag = TableNameConversions.IdToTag(portfolio.Id);
            portfolio.BaseCurrency = importResults.BaseCurrency;
            // A null Note leaves any existing note in place instead of clearing it.
            if(importResults.Note != null)
                portfolio.Note = importResults.Note;
            _mpEntities.SaveChanges();
        }
        public void SetImportComplete(Structure structure, ImportCompleteOutput importResults)
        {
            structure.ImportDuration = (int?)importResults.ImportDuration.TotalSeconds;
            structure.LayerTable = importResults.ReferenceTableName;
            structure.StateId = (int?) EnumState.Imported;
            _mpEntities.SaveChanges();
        }
        public void SetImportComplete(StructureAggregate structureAggregate, ImportCompleteOutput importResults)
        {
            structureAggregate.TableName = importResults.ReferenceTableName;
            structureAggregate.StateId = (int?) EnumState.Imported;
            _mpEntities.SaveChanges();
        }
        public PortfolioPack AddNewPortfolioPack(Folder f, string packName)
        {
            // The name is cut to MaxNodeNameLength; a null Folder makes the pack root-level, as in
            // AddNewFolder.
            PortfolioPack newPack = new PortfolioPack { Name = NotLongerThanNodeLength(packName), Date = DateTime.Now };
            if(f != null)
                f.PortfolioPacks.Add(newPack);
            else
                _mpEntities.PortfolioPacks.Add(newPack);
            _mpEntities.SaveChanges();
            return newPack;
        }
        public Portfolio AddNewPortfolio(PortfolioPack pfPack, PortfolioCreationParams creationParams)
        {
            // Tag, ExposureTableName and DbConnectionString start as "na" and StateId as -1;
            // SetImportComplete later fills the tag, table name, state and resolution from the
            // import output.
            var newpf = new Portfolio
            {
                Label = creationParams.Name,
                Date = DateTime.Now,
                Tag = "na",
                StateId = -1,
                ExposureTableName = "na",
                DbConnectionString = "na",
                ResolutionId = (byte) creationParams.Resolution
            };
            // pfPack must not be null, as a portfolio is only attached through a pack's Portfolios
            // collection.
            pfPack.Portfolios.Add(newpf);
            _mpEntities.SaveChanges();
            return newpf;
        }
        public void SetResultTrashFlag(Result res, bool newState)
        {
            // Only the flag changes; the result stays under its portfolio, which is why
            // IsOkToTrash checks IsInTrash separately for structure aggregates.
            res.IsInTrash = newState;
            _mpEntities.SaveChanges();
        }
        public void SetResultTrashFlag(StructureAggregate structureAggregate, bool newState)
        {
            structureAggregate.IsInTrash = newState;
            _mpEntities.SaveChanges();
        }
        public void SetStatus(Result res, EnumState newStatus)
        {
            res.StateId = (int) newStatus;
            _mpEntities.SaveChanges();
        }
        public void SetResultTableName(Result res, string lossTableName)
        {
            res.LossTableName = lossTableName;
            _mpEntities.SaveChanges();
        }
        public void SetStatus(Portfolio pf, EnumState newStatus)
        {
            pf.StateId = (int) newStatus;
            _mpEntities.SaveChanges();
        }
        public void SetStatus(ResultPack rp, EnumState newStatus)
        {
            rp.StateId = (int?) newStatus;
            _mpEntities.SaveChanges();
        }
        public void SetStatus(Comparison comp, EnumState newStatus)
        {
            comp.StateId = (int?)newStatus;
            _mpEntities.SaveChanges();
        }
        public Result AddNewResult(Portfolio parent, CalculationParameters calcParams, IEnumerable<decimal> ariSettings, string eventSetId)
        {
            // The calculation type is used as the peril, stored in HazardId and later read back as
            // EnumPeril by SetResultComplete.
            EnumPeril peril = calcParams.CalculationType;
            // StateId -1 and LossTableName "new_result" hold until SetResultComplete writes the
            // real state and table name.
            Result newRes = new Result
            {
                Date = DateTime.Now,
                StateId = -1,
                HazardId = (int) peril,
                Label = "new " + PerilHelper.GetPerilName(peril),
                LossTableName = "new_result",
                CountryCode = calcParams.CountryCode,
                EventSetId = eventSetId,
                AllSettings = JsonConvert.SerializeObject(calcParams)
            };
            // The result is attached through the portfolio, so parent must not be null.
            parent.Results.Add(newRes);
            _mpEntities.SaveChanges();
            return newRes;
        }
        public void UpdateSettings(Result res, string json)
        {
            res.Settings = json;
            _mpEntities.SaveChanges();
        }
        public void SetResultComplete(Result result, CalculationCompleteOutput calculationOutput)
        {
            result.LossTableName = calculationOutput.LossTableName;
            result.RiskModelVersion = calculationOutput.ModelVersionInfo;
            result.SimulationYears = calculationOutput.SimulationYears;
            result.CalculationDuration = (int?) calculationOutput.CalculationDuration.TotalSeconds;
            result.StateId = (int) EnumState.Complete;
            // The label is monogram, Id and summary string run together, then cut to 50
            // characters. The Id is known here because the result was saved when created.
            var newLabel = PerilHelper.GetHazardMonogram((EnumPeril) result.HazardId) + result.Id + result.ToSummaryString();
            result.Label = NotLongerThanNodeLength(newLabel);
            result.BaseCurrency = calculationOutput.BaseCurrency;
            // A currency already present in ResultRates is skipped, so its stored rate is not
            // overwritten. With rates for USD and EUR and USD already stored, only EUR is added.
            foreach(var cr in calculationOutput.Rates)
                if(!result.ResultRates.Select(rr=>rr.Currency).Contains(cr.Currency))
                    result.ResultRates.Add(new ResultRate {Currency = cr.Currency, Rate = cr.Rate});
            // Available tables are appended without a duplicate check, so a second call adds them
            // again.
            foreach(var avInfo in calculationOutput.SummariesInfo)
                result.ResultAvailables.Add(new ResultAvailable {Name = avInfo.Name, NumRows = avInfo.NumRows, Resolution = (byte)avInfo.Resolution, Size = avInfo.Size});
            _mpEntities.SaveChanges();
        }
        public ResultPack AddNewResultPack(Folder folder, ResultPackSpec spec, IEnumerable<decimal> ariSettings)
        {
            ResultPack rp = new ResultPack
            {
                Name = NotLongerThanNodeLength(spec.Name),
                StateId = (int?)EnumState.NewUnsaved,
                BreakdownId = (int) spec.Breakdown,
                BaseCurrency = spec.BaseCurrency,
                Date = DateTime.Now
            };
            // The given ResultPart objects are attached as they are, so they become rows of this
            // pack when saved.
            foreach(ResultPart rp2 in spec.ResultParts)
            {
                rp.ResultParts.Add(rp2);
            }
            // Rates are copied into new ResultPackRate rows rather than attached.
            foreach(CurrencyRate cr in spec.CurrencyRates)
            {
                rp.ResultPackRates.Add(new ResultPackRate { Currency = cr.Currency, Rate = cr.Rate });
            }

            // A null folder makes the pack root-level; Delete(ResultPack) refuses to remove packs
            // with no Folder.
            if(folder != null)
                folder.ResultPacks.Add(rp);
            else
                _mpEntities.ResultPacks.Add(rp);
            _mpEntities.SaveChanges();
            return rp;
        }
        public Comparison AddNewComparison(Folder parent, ComparisonSpec spec)
        {
            // State starts as NewUnsaved and only moves to Complete in the loops below.
            Comparison comp = new Comparison
            {
                Name = NotLongerThanNodeLength(spec.Name),
                StateId = (int?)EnumState.NewUnsaved,
                BaseCurrency = spec.BaseCurrency,
                Date = DateTime.Now
            };

            // Each loop below sets Complete on every pass, so the comparison ends Complete if any
            // of the three lists has an entry. With all three empty it stays NewUnsaved.
            foreach(Result res in spec.Results)
            {
                ComparisonResult cr = new ComparisonResult { Result = res, Comparison = comp };
                comp.ComparisonResults.Add(cr);
                comp.StateId = (int?)EnumState.Complete;
            }
            foreach(ResultPack rp in spec.ResultPacks)
            {
                ComparisonPack cp = new ComparisonPack { ResultPack = rp, Comparison = comp };
                comp.ComparisonPacks.Add(cp);
                comp.StateId = (int?)EnumState.Complete;
            }
            foreach(StructureAggregate structureAggregate in spec.StructureAggregates)
            {
                var structAggRes = new ComparisonStructureAggregate { StructureAggregate = structureAggregate, Comparison = comp };
                comp.ComparisonStructureAggregates.Add(structAggRes);
                comp.StateId = (int?)EnumState.Complete;
            }
            // Root-level comparisons are added to the set directly; Delete(Comparison) rejects
            // those with no Folder.
            if(parent != null)
                parent.Comparisons.Add(comp);
            else
                _mpEntities.Comparisons.Add(comp);
            _mpEntities.SaveChanges();
            return comp;
        }
        public Structure AddNewStructure(Folder folder, EntityCreationParams structureParams)
        {
            Structure structure = new Structure
            {
                Name = NotLongerThanNodeLength(structureParams.Name),
                BaseCurrency = structureParams.BaseCurrency,
                Date = DateTime.Now,
                ResultsType = structureParams.IsForeignImport ? 1 : 0
            };
            if(folder != null)
                folder.Structures.Add(structure);
            else
                _mpEntities.Structures.Add(structure);
            _mpEntities.SaveChanges();
            return structure;
        }
        public void AddExchangeRate(Structure structure, CurrencyRate rate)
        {
            // Appends a new rate without checking the currency, so adding one twice gives two rows
            // and UpateCurrencyRate then throws on that currency.
            structure.StructureRates.Add(new StructureRate { Currency = rate.Currency, Rate = rate.Rate });
            _mpEntities.SaveChanges();
        }
        public StructureAggregate AddNewStructureAggregate(Structure parent, IEnumerable<Result> resultsToAdd, StructureAggregateCreationParams structureAggregateCreationParams)
        {
            // Any() enumerates resultsToAdd and the loop below enumerates it again, so the
            // sequence must yield the same items both times.
            if(!resultsToAdd.Any())
                throw new ArgumentException("There are no results in the structure aggregate.");
            var structureAggregate = new StructureAggregate
            {
                Name = structureAggregateCreationParams.Name,
                BaseCurrency = structureAggregateCreationParams.BaseCurrency,
                Date = DateTime.Now
            };
            // Each result is linked through its own StructureResult row; IsOkToTrash follows these
            // rows to keep linked results from being trashed.
            foreach(var result in resultsToAdd)
                structureAggregate.StructureResults.Add(new StructureResult {Result = result});
            foreach(var cr in structureAggregateCreationParams.ExchangeRates)
                structureAggregate.StructureAggregateRates.Add(new StructureAggregateRate {Currency = cr.Currency, Rate = cr.Rate});
            parent.StructureAggregates.Add(structureAggregate);
            _mpEntities.SaveChanges();
            return structureAggregate;
        }
        public StructureAggregate AddNewStructureAggregate(Structure parent, IEnumerable<StructureAggregate> structAggsToAdd, StructureAggregateCreationParams structureAggregateCreationParams)
        {
            // As with the results overload, the sequence is enumerated twice and must not be
            // empty.
            if(!structAggsToAdd.Any())
                throw new ArgumentException("There are no structure results in the structure aggregate.");
            var structureAggregate = new StructureAggregate
            {
                Structure = parent,
                Name = structureAggregateCreationParams.Name,
                BaseCurrency = structureAggregateCreationParams.BaseCurrency,
                Date = DateTime.Now
            };
            // Child aggregates are linked through StructureAggregateCollection rows added to the
            // context directly; IsOkToTrash follows them from the parent side.
            foreach(var sa in structAggsToAdd)
            {
                _mpEntities.Add(new StructureAggregateCollection
                    {
                        StructureAggregateParent = structureAggregate,
                        StructureAggregateChildNavigation = sa,
                    }
                );
            }
            foreach(var cr in structureAggregateCreationParams.ExchangeRates)
                structureAggregate.StructureAggregateRates.Add(new StructureAggregateRate {Currency = cr.Currency, Rate = cr.Rate});
            parent.StructureAggregates.Add(structureAggregate);
            _mpEntities.SaveChanges();
            return structureAggregate;
        }
        public StructureAggregate AddNewImportedStructureAggregate(Structure parent, StructureAggregateCreationParams structureAggregateCreationParams)
        {
            // No results or child aggregates are linked here; the losses come from import, and
            // SetStructureAggregateComplete with ImportCompleteOutput fills the table and
            // settings.
            var structureAggregate = new StructureAggregate
            {
                Name = structureAggregateCreationParams.Name,
                BaseCurrency = structureAggregateCreationParams.BaseCurrency,
                ResultsType = 1, //Is from import.
                Date = DateTime.Now
            };
            foreach(var cr in structureAggregateCreationParams.ExchangeRates)
                structureAggregate.StructureAggregateRates.Add(new StructureAggregateRate {Currency = cr.Currency, Rate = cr.Rate});
            parent.StructureAggregates.Add(structureAggregate);
            _mpEntities.SaveChanges();
            return structureAggregate;
        }
        public void UpdateSettings(ResultPack resultPack, string json)
        {
            resultPack.Settings = json;
            _mpEntities.SaveChanges();
        }
        public void SetResultPackComplete(ResultPack resultPack, CalculationCompleteOutput calculationOutput)
        {
            resultPack.TableName = calculationOutput.LossTableName;
            resultPack.SimulationYears = calculationOutput.SimulationYears;
            // Duration is stored in whole seconds, truncated by the cast.
            resultPack.CalculationDuration = (int?) calculationOutput.CalculationDuration.TotalSeconds;
            resultPack.StateId = (int) EnumState.Complete;
            _mpEntities.SaveChanges();
        }
        public void SetStructureAggregateComplete(StructureAggregate structureAggregate, CalculationCompleteOutput calculationOutput)
        {
            structureAggregate.TableName = calculationOutput.LossTableName;
            structureAggregate.SimulationYears = calculationOutput.SimulationYears;
            structureAggregate.CalculationDuration = (int?) calculationOutput.CalculationDuration.TotalSeconds;
            structureAggregate.StateId = (int?) EnumState.Complete;
            // Renames to "str. " plus the Id, so an aggregate with Id 42 becomes "str. 42" and any
            // name given at creation is replaced.
            structureAggregate.Name = "str. " + structureAggregate.Id;
            // Settings hold only the ground-up retained flag; any earlier settings JSON is
            // overwritten.
            structureAggregate.Settings = JsonConvert.SerializeObject(new StructureAggregateSettings
            {
                HasGroundupRetained = calculationOutput.IncludedStructureGroundupRetained
            });
            // Available tables are recorded only when ground-up retained was included; otherwise
            // the collection is left as it was.
            if(calculationOutput.IncludedStructureGroundupRetained)
            {
                foreach(var avInfo in calculationOutput.SummariesInfo)
                    structureAggregate.StructureResultsAvailables.Add(new StructureResultsAvailable {
                        Name = avInfo.Name, 
                        NumRows = avInfo.NumRows, 
                        Resolution = (byte)avInfo.Resolution, 
                        Size = avInfo.Size
                    });
            }
            _mpEntities.SaveChanges();
        }
        public void SetStructureAggregateComplete(StructureAggregate structureAggregate, ImportCompleteOutput importOutput)
        {
            structureAggregate.TableName = importOutput.ReferenceTableName;
            structureAggregate.SimulationYears = importOutput.ImportedResultsSimYears;
            structureAggregate.CalculationDuration = (int?) importOutput.ImportDuration.TotalSeconds;
            structureAggregate.StateId = (int?) EnumState.Complete;
            structureAggregate.Description = importOutput.Note;
            // For Id 42 this gives "str. 42 (imported)"; Settings take the serialised string from
            // the import output unchanged.
            structureAggregate.Name = "str. " + structureAggregate.Id + " (imported)";
            structureAggregate.Settings = importOutput.SerialisedSettings;
            _mpEntities.SaveChanges();
        }
        public void Move(Folder folderToMove, Folder destFolder)
        {
            // A folder at root has no Parent, so the null-conditional skips the removal step.
            folderToMove.Parent?.InverseParent.Remove(folderToMove);
            // Removing from the old parent's children and adding to the new one's are both saved
            // by the single SaveChanges below.
            if(destFolder != null) //if null remains at root level
                destFolder.InverseParent.Add(folderToMove);
            _mpEntities.SaveChanges();
        }
        public void Move(PortfolioPack portfolioPackToMove, Folder destFolder)
        {
            // Same pattern as moving a folder: detach from the current Folder if any, attach to
            // the destination if any, then save once.
            portfolioPackToMove.Folder?.PortfolioPacks.Remove(portfolioPackToMove);
            if(destFolder != null)
                destFolder.PortfolioPacks.Add(portfolioPackToMove);
            _mpEntities.SaveChanges();
        }
        public void Move(ResultPack resultPackToMove, Folder destFolder)
        {
            resultPackToMove.Folder?.ResultPacks.Remove(resultPackToMove);
            if(destFolder != null)
                destFolder.ResultPacks.Add(resultPackToMove);
            _mpEntities.SaveChanges();
        }
        public void Move(Comparison comaprisonNodeToMove, Folder destFolder)
        {
            comaprisonNodeToMove.Folder?.Comparisons.Remove(comaprisonNodeToMove);
            if(destFolder != null)
                destFolder.Comparisons.Add(comaprisonNodeToMove);
            _mpEntities.SaveChanges();
        }
        public void Move(Structure structureToMove, Folder destFolder)
        {
            structureToMove.Folder?.Structures.Remove(structureToMove);
            if(destFolder != null)
                destFolder.Structures.Add(structureToMove);
            _mpEntities.SaveChanges();
        }
        public void Move(Portfolio portfolioToMove, PortfolioPack destPortfolioPack)
        {
            // Unlike the folder moves, both the current pack and the destination must be non-null,
            // as a portfolio always sits in a pack.
            portfolioToMove.PortfolioPack.Portfolios.Remove(portfolioToMove);
            destPortfolioPack.Portfolios.Add(portfolioToMove);
            _mpEntities.SaveChanges();
        }
        /// <summary>
        /// Returns false when any result pack, comparison or structure aggregate outside both the
        /// trash folder and the subtree references something inside the subtree. References from
        /// inside the subtree or from trash do not block.
        /// </summary>
        public bool IsOkToTrash<T>(T subtreeBase)
        {
            foreach(var rp in _mpEntities.ResultPacks)
            {
                // IsAncestorOf(x, b) is true when b is x itself or lies on x's chain of parents,
                // so this skips packs already in trash or within the subtree.
                if(!IsAncestorOf(rp, TrashFolder) && !IsAncestorOf(rp, subtreeBase))
                {
                    // Example: if a pack in another folder has a part whose result belongs to a
                    // portfolio in the subtree, the subtree cannot be trashed.
                    if(rp.ResultParts.Any(rp1=>IsAncestorOf(rp1.Result, subtreeBase)))
                        return false;
                }
            }
            foreach(var comp in _mpEntities.Comparisons)
            {
                if(!IsAncestorOf(comp, TrashFolder) && !IsAncestorOf(comp, subtreeBase))
                {
                    // The nested ifs reach continue only when none of the comparison's results,
                    // packs or aggregates lie in the subtree; any single hit falls through to
                    // return false.
                    if(!comp.ComparisonResults.Any(r => IsAncestorOf(r.Result, subtreeBase)))
                        if(!comp.ComparisonPacks.Any(r => IsAncestorOf(r.ResultPack, subtreeBase)))
                            if(!comp.ComparisonStructureAggregates.Any(r => IsAncestorOf(r.StructureAggregate, subtreeBase)))
                                continue;
                    return false;
                }
            }
            foreach(var sa in _mpEntities.StructureAggregates)
            {
                // Aggregates flagged IsInTrash are skipped as well, since they sit under a
                // structure rather than the trash folder.
                if(!IsAncestorOf(sa, TrashFolder) && !IsAncestorOf(sa, subtreeBase) && !sa.IsInTrash)
                {
                    if(sa.StructureResults.Any(sar => IsAncestorOf(sar.Result, subtreeBase)))
                        return false;
                    // Child aggregates are reached through the collection rows where this
                    // aggregate is the parent.
                    if(sa.StructureAggregateCollectionStructureAggregateParents.Any(sar => IsAncestorOf(sar.StructureAggregateChildNavigation, subtreeBase)))
                        return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Each overload compares by reference; when subtreeBase is of another type the as cast
        /// gives null and the search moves up one level.
        /// </summary>
        private static bool IsAncestorOf<T>(Result result, T subtreeBase)
        {
            if(result == subtreeBase as Result)
                return true;
            // A result's parent is its portfolio, so the walk continues Result, Portfolio,
            // PortfolioPack, then Folder.
            return IsAncestorOf(result.Portfolio, subtreeBase);
        }
        private static bool IsAncestorOf<T>(Portfolio portfolio, T subtreeBase)
        {
            if(portfolio == subtreeBase as Portfolio)
                return true;
            return IsAncestorOf(portfolio.PortfolioPack, subtreeBase);
        }
        private static bool IsAncestorOf<T>(PortfolioPack portfolioPack, T subtreeBase)
        {
            if(portfolioPack == subtreeBase as PortfolioPack)
                return true;
            // A pack with no Folder is at root, so the subtree base was not found.
            if(portfolioPack.Folder == null)
                return false;
            return IsAncestorOf(portfolioPack.Folder, subtreeBase);
        }
        private static bool IsAncestorOf<T>(Folder folder, T subtreeBase)
        {
            if(folder == subtreeBase as Folder)
                return true;
            // The walk up folders ends at a root folder with no Parent.
            if(folder.Parent == null)
                return false;
            return IsAncestorOf(folder.Parent, subtreeBase);
        }
        private static bool IsAncestorOf<T>(ResultPack resultPack, T subtreeBase)
        {
            // Result packs, comparisons and structures each step straight to their Folder, and a
            // null Folder ends the search with false.
            if(resultPack == subtreeBase as ResultPack)
                return true;
            if(resultPack.Folder == null)
                return false;
            return IsAncestorOf(resultPack.Folder, subtreeBase);
        }
        private static bool IsAncestorOf<T>(Comparison comparisonNode, T subtreeBase)
        {
            if(comparisonNode == subtreeBase as Comparison)
                return true;
            if(comparisonNode.Folder == null)
                return false;
            return IsAncestorOf(comparisonNode.Folder, subtreeBase);
        }
        private static bool IsAncestorOf<T>(Structure structure, T subtreeBase)
        {
            if(structure == subtreeBase as Structure)
                return true;
            if(structure.Folder == null)
                return false;
            return IsAncestorOf(structure.Folder, subtreeBase);
        }
        private static bool IsAncestorOf<T>(StructureAggregate structAgg, T subtreeBase)
        {
            if(structAgg == subtreeBase as StructureAggregate)
                return true;
            //Structure Aggregates cannot be without a Structure parent.
            return IsAncestorOf(structAgg.Structure, subtreeBase);
        }
        public void Delete(ResultPack resultPack)
        {
            // Root-level packs are protected; only packs inside a folder can be deleted.
            if(resultPack.Folder == null)
                throw new ArgumentException("Can't delete top level ResultPacks");
            // Parts and rates are copied with ToList before removal, so removing does not change
            // the collection being iterated. All deletions go in one SaveChanges.
            resultPack.ResultParts.ToList().ForEach(rp => _mpEntities.ResultParts.Remove(rp));
            resultPack.ResultPackRates.ToList().ForEach(rr=>_mpEntities.ResultPackRates.Remove(rr));
            _mpEntities.ResultPacks.Remove(resultPack);
            _mpEntities.SaveChanges();
        }
        public void Delete(Comparison comparison)
        {
            // Only the link rows are removed; the linked results, packs and aggregates themselves
            // stay.
            if(comparison.Folder == null)
                throw new ArgumentException("Can't delete top level Comparison Node");
            comparison.ComparisonResults.ToList().ForEach(rp=>_mpEntities.ComparisonResults.Remove(rp));
            comparison.ComparisonPacks.ToList().ForEach(rp=>_mpEntities.ComparisonPacks.Remove(rp));
            comparison.ComparisonStructureAggregates.ToList().ForEach(rp=>_mpEntities.ComparisonStructureAggregates.Remove(rp));
            _mpEntities.Comparisons.Remove(comparison);
            _mpEntities.SaveChanges();
        }
        public void Delete(Structure structure)
        {
            // Only the structure's rates are removed explicitly before the structure itself.
            if(structure.Folder == null)
                throw new ArgumentException("Can't delete top level Structures");
            structure.StructureRates.ToList().ForEach(sr=>_mpEntities.StructureRates.Remove(sr));
            _mpEntities.Structures.Remove(structure);
            _mpEntities.SaveChanges();
        }
        /// <summary>
        /// Has no top-level check, unlike the other Delete overloads, since an aggregate always
        /// sits under a structure.
        /// </summary>
        public void Delete(StructureAggregate structureAggregate)
        {
            // Result links, rates and available-table rows are removed before the aggregate, all
            // in the one save.
            structureAggregate.StructureResults.ToList().ForEach(sr => _mpEntities.StructureResults.Remove(sr));
            structureAggregate.StructureAggregateRates.ToList().ForEach(sr => _mpEntities.StructureAggregateRates.Remove(sr));
            structureAggregate.StructureResultsAvailables.ToList().ForEach(sra => _mpEntities.StructureResultsAvailables.Remove(sra));
            _mpEntities.StructureAggregates.Remove(structureAggregate);
            _mpEntities.SaveChanges();
        }
        public void Delete(Result result)
        {
            // Rates and available-table rows go first, then the result, in a single SaveChanges.
            result.ResultRates.ToList().ForEach(rr=>_mpEntities.ResultRates.Remove(rr));
            result.ResultAvailables.ToList().ForEach(ra=>_mpEntities.ResultAvailables.Remove(ra));
            _mpEntities.Results.Remove(result);
            _mpEntities.SaveChanges();
        }
        public void Delete(Portfolio portfolio)
        {
            _mpEntities.Portfolios.Remove(portfolio);
            _mpEntities.SaveChanges();
        }
        public void Delete(PortfolioPack portfolioPack)
        {
            // Only packs inside a folder can be deleted; the root check follows the same rule as
            // for result packs.
            if(portfolioPack.Folder == null)
                throw new ArgumentException("Can't delete top level PortfolioPacks");
            _mpEntities.PortfolioPacks.Remove(portfolioPack);
            _mpEntities.SaveChanges();
        }
        public void Delete(Folder folder)
        {
            // A folder with no Parent is a root folder and is refused.
            if(folder.Parent == null)
                throw new ArgumentException("Can't delete top level Folder");
            _mpEntities.Folders.Remove(folder);
            _mpEntities.SaveChanges();
        }
        public void UpdateBreakdownId(ResultPack resultPack, EnumResultPackBreakdown breakdown)
        {
            resultPack.BreakdownId = (int) breakdown;
            _mpEntities.SaveChanges();
        }
        public Result GetResult(int resId)
        {
            // Returns null when no result has this Id; SingleOrDefault would throw if more than
            // one did.
            return _mpEntities.Results.SingleOrDefault(r => r.Id == resId);
        }
        public Portfolio GetPortfolio(int pfId)
        {
            return _mpEntities.Portfolios.SingleOrDefault(p => p.Id == pfId);
        }
        public void UpdateSettings(StructureAggregate structureAggregate, string json)
        {
            structureAggregate.Settings = json;
            _mpEntities.SaveChanges();
        }
        public void UpateCurrencyRate(Result result, string currency, double newVal)
        {
            // Matching is on the exact currency string; if none matches, nothing changes but
            // SaveChanges still runs. Two rows with the same currency make SingleOrDefault throw.
            var rr = result.ResultRates.SingleOrDefault(r => r.Currency == currency);
            if(rr != null)
                rr.Rate = newVal;
            _mpEntities.SaveChanges();
        }
        public void UpateCurrencyRate(ResultPack resultPack, string currency, double newVal)
        {
            var rr = resultPack.ResultPackRates.SingleOrDefault(r=>r.Currency == currency);
            if(rr != null)
                rr.Rate = newVal;
            _mpEntities.SaveChanges();
        }
        public void UpateCurrencyRate(Structure structure, string currency, double newVal)
        {
            var rr = structure.StructureRates.SingleOrDefault(r => r.Currency == currency);
            if(rr != null)
                rr.Rate = newVal;
            _mpEntities.SaveChanges();
        }
        public void UpdateAvailableInfo(Result result, AvailableTableInfo availableTableInfo)
        {
            // The row is found by resolution and only its Size is updated; the name and row count
            // stay as recorded.
            var ra = result.ResultAvailables.SingleOrDefault(r => r.Resolution == (byte) availableTableInfo.Resolution);
            if(ra != null)
                ra.Size = availableTableInfo.Size;
            _mpEntities.SaveChanges();
        }
        public void UpdateAvailableInfo(StructureAggregate result, AvailableTableInfo availableTableInfo)
        {
            var ra =
                result.StructureResultsAvailables.SingleOrDefault(
                    r => r.Resolution == (byte) availableTableInfo.Resolution);
            if(ra != null)
                ra.Size = availableTableInfo.Size;
            _mpEntities.SaveChanges();
        }
        //New Currency & Conversion must be calced elsewhere
        public void SetNewBaseCurrency(Structure structure, string newCurrency, double conversionRate)
        {
            // Every stored rate is multiplied by conversionRate: with conversionRate 0.5, a rate
            // of 1.2 becomes 0.6.
            structure.BaseCurrency = newCurrency;
            foreach(var sr in structure.StructureRates)
                sr.Rate *= conversionRate;
            _mpEntities.SaveChanges();
        }
        //New Currency & Conversion must be calced elsewhere
        public void SetNewBaseCurrency(Result result, string newCurrency, double conversionRate)
        {
            result.BaseCurrency = newCurrency;
            foreach(var rr in result.ResultRates)
                rr.Rate *= conversionRate;
            _mpEntities.SaveChanges();
        }
        //New Currency & Conversion must be calced elsewhere
        public void SetNewBaseCurrency(ResultPack resultPack, string newCurrency, double conversionRate)
        {
            resultPack.BaseCurrency = newCurrency;
            foreach(var rp in resultPack.ResultPackRates)
                rp.Rate *= conversionRate;
            _mpEntities.SaveChanges();
        }
        public void SetNewBaseCurrency(Portfolio portfolio, string newCurrency)
        {
            // Portfolios keep no rate rows here, so only the currency code changes.
            portfolio.BaseCurrency = newCurrency;
            _mpEntities.SaveChanges();
        }
        public void DeleteAvailableTable(Result result, EnumResolution resToDelete)
        {
            // A missing resolution returns early without saving; otherwise the row is removed and
            // saved.
            var ra = result.ResultAvailables.SingleOrDefault(r => r.Resolution == (byte) resToDelete);
            if(ra == null)
                return;
            _mpEntities.ResultAvailables.Remove(ra);
            _mpEntities.SaveChanges();
        }
        public void DeleteAvailableTable(StructureAggregate result, EnumResolution resToDelete)
        {
            // Same as the Result overload, working on the aggregate's available-table rows.
            var ra = result.StructureResultsAvailables.SingleOrDefault(r => r.Resolution == (byte) resToDelete);
            if(ra == null)
                return;
            _mpEntities.StructureResultsAvailables.Remove(ra);
            _mpEntities.SaveChanges();
        }
    }
}
