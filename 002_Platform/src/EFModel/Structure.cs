/*
 * Describes a named structure with a layer table, optional folder and state, settings, base
 * currency, results type and import duration. Its aggregates point back through a nullable
 * StructureId, and its currency rates through StructureRate rows. Both sets start empty in the
 * constructor.
 */
using System;
using System.Collections.Generic;

namespace Risk.Platform.EFModel
{
    public partial class Structure
    {
        public Structure()
        {
            StructureAggregates = new HashSet<StructureAggregate>();
            StructureRates = new HashSet<StructureRate>();
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int? FolderId { get; set; }
        public string LayerTable { get; set; }
        public int? StateId { get; set; }
        public string Settings { get; set; }
        public string BaseCurrency { get; set; }
        public DateTime Date { get; set; }
        public int ResultsType { get; set; }
        public int? ImportDuration { get; set; }

        public virtual Folder Folder { get; set; }
        public virtual ICollection<StructureAggregate> StructureAggregates { get; set; }
        public virtual ICollection<StructureRate> StructureRates { get; set; }
    }
}
