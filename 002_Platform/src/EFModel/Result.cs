/*
 * Records one calculation run for a portfolio and hazard: where its losses are stored, its state,
 * timing, settings and currency, and the rows that refer back to it. The constructor gives each of
 * the five child collections an empty set. Comparison results, available outputs, pack parts,
 * currency rates and structure links can then be added at once.
 */
using System;
using System.Collections.Generic;

namespace Risk.Platform.EFModel
{
    public partial class Result
    {
        public Result()
        {
            ComparisonResults = new HashSet<ComparisonResult>();
            ResultAvailables = new HashSet<ResultAvailable>();
            ResultParts = new HashSet<ResultPart>();
            ResultRates = new HashSet<ResultRate>();
            StructureResults = new HashSet<StructureResult>();
        }

        public int Id { get; set; }
        /// <summary>
        /// PortfolioId is not nullable, so every result belongs to exactly one portfolio, loaded
        /// through the Portfolio navigation.
        /// </summary>
        public int PortfolioId { get; set; }
        public int HazardId { get; set; }
        public string Label { get; set; }
        public string Note { get; set; }
        public string LossTableName { get; set; }
        public int StateId { get; set; }
        public int? Version { get; set; }
        public DateTime Date { get; set; }
        public int? CalculationDuration { get; set; }
        public string RiskModelVersion { get; set; }
        public int SimulationYears { get; set; }
        public string Settings { get; set; }
        public bool IsInTrash { get; set; }
        public string CountryCode { get; set; }
        public string EventSetId { get; set; }
        public string BaseCurrency { get; set; }
        public string AllSettings { get; set; }

        public virtual Portfolio Portfolio { get; set; }
        public virtual ICollection<ComparisonResult> ComparisonResults { get; set; }
        public virtual ICollection<ResultAvailable> ResultAvailables { get; set; }
        public virtual ICollection<ResultPart> ResultParts { get; set; }
        public virtual ICollection<ResultRate> ResultRates { get; set; }
        public virtual ICollection<StructureResult> StructureResults { get; set; }
    }
}
