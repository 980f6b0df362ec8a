/*
 * Entity for a named comparison that links result packs, results and structure aggregates through
 * one join entity each. It may sit in a folder and keeps its settings and base currency as plain
 * strings.
 */
using System;
using System.Collections.Generic;

namespace Risk.Platform.EFModel
{
    public class Comparison
    {
        /// <summary>
        /// Starts all three link collections empty, so a new comparison can take links without
        /// first assigning a collection.
        /// </summary>
        public Comparison()
        {
            ComparisonPacks = new HashSet<ComparisonPack>();
            ComparisonResults = new HashSet<ComparisonResult>();
            ComparisonStructureAggregates = new HashSet<ComparisonStructureAggregate>();
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int? FolderId { get; set; }
        public int? SimulationYears { get; set; }
        public int? StateId { get; set; }
        public int BreakdownId { get; set; }
        public string Settings { get; set; }
        public string BaseCurrency { get; set; }
        public DateTime? Date { get; set; }

        public virtual Folder Folder { get; set; }
        public virtual ICollection<ComparisonPack> ComparisonPacks { get; set; }
        public virtual ICollection<ComparisonResult> ComparisonResults { get; set; }
        public virtual ICollection<ComparisonStructureAggregate> ComparisonStructureAggregates { get; set; }
    }
}
