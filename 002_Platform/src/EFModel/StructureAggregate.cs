/*
 * Stores one aggregate, optionally under a structure, with its own output table, simulation years,
 * state, settings, trash flag and base currency. It sits in a parent-child graph through
 * StructureAggregateCollection rows and holds its currency rates and available outputs. It also
 * links to plain results through StructureResult rows and to comparisons. The constructor gives
 * each of the six collections an empty set.
 */
using System;
using System.Collections.Generic;

namespace Risk.Platform.EFModel
{
    public partial class StructureAggregate
    {
        public StructureAggregate()
        {
            ComparisonStructureAggregates = new HashSet<ComparisonStructureAggregate>();
            // These two collections share the join type. By their names, the ChildNavigations set
            // pairs with StructureAggregateCollection.StructureAggregateChildNavigation and lists
            // rows where this aggregate is the child. The Parents set pairs with
            // StructureAggregateParent and lists rows where it is the parent.
            StructureAggregateCollectionStructureAggregateChildNavigations = new HashSet<StructureAggregateCollection>();
            StructureAggregateCollectionStructureAggregateParents = new HashSet<StructureAggregateCollection>();
            StructureAggregateRates = new HashSet<StructureAggregateRate>();
            StructureResults = new HashSet<StructureResult>();
            StructureResultsAvailables = new HashSet<StructureResultsAvailable>();
        }

        public int Id { get; set; }
        public int? StructureId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string TableName { get; set; }
        public int? SimulationYears { get; set; }
        public int? CalculationDuration { get; set; }
        public int? StateId { get; set; }
        public string Settings { get; set; }
        public bool IsInTrash { get; set; }
        public string BaseCurrency { get; set; }
        public DateTime Date { get; set; }
        public int ResultsType { get; set; }

        public virtual Structure Structure { get; set; }
        public virtual ICollection<ComparisonStructureAggregate> ComparisonStructureAggregates { get; set; }
        public virtual ICollection<StructureAggregateCollection> StructureAggregateCollectionStructureAggregateChildNavigations { get; set; }
        public virtual ICollection<StructureAggregateCollection> StructureAggregateCollectionStructureAggregateParents { get; set; }
        public virtual ICollection<StructureAggregateRate> StructureAggregateRates { get; set; }
        public virtual ICollection<StructureResult> StructureResults { get; set; }
        public virtual ICollection<StructureResultsAvailable> StructureResultsAvailables { get; set; }
    }
}
