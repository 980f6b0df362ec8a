/*
 * Combines results into a named pack stored in its own table, with an optional folder, state and
 * timing, a breakdown id, settings and a base currency. Member results come in through ResultPart
 * rows, currency rates through ResultPackRate rows, and comparisons through ComparisonPack rows.
 * The constructor starts all three as empty sets.
 */
using System;
using System.Collections.Generic;

namespace Risk.Platform.EFModel
{
    public partial class ResultPack
    {
        public ResultPack()
        {
            ComparisonPacks = new HashSet<ComparisonPack>();
            ResultPackRates = new HashSet<ResultPackRate>();
            ResultParts = new HashSet<ResultPart>();
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int? FolderId { get; set; }
        public string TableName { get; set; }
        public int? SimulationYears { get; set; }
        public int? CalculationDuration { get; set; }
        public int? StateId { get; set; }
        public int BreakdownId { get; set; }
        public string Settings { get; set; }
        public string BaseCurrency { get; set; }
        public DateTime Date { get; set; }

        public virtual Folder Folder { get; set; }
        public virtual ICollection<ComparisonPack> ComparisonPacks { get; set; }
        public virtual ICollection<ResultPackRate> ResultPackRates { get; set; }
        public virtual ICollection<ResultPart> ResultParts { get; set; }
    }
}
