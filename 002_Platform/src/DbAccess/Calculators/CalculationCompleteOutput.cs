using System;
using System.Collections.Generic;
using Risk.Platform.DbAccess.Accessors;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Calculators {
    /// <summary>
    /// DataStructure to hold output from calulator.start()
    /// </summary>
    public struct CalculationCompleteOutput {
        /// <summary>
        /// Indicates the outcome of the calculatoin operation
        /// </summary>
        public EnumCalculationResult Result;
        /// <summary>
        /// Returns the dirname of the resulting files
        /// </summary>
        public string Path;
        /// <summary>
        /// Returns the files that are resulted from the calulcation in the Path folder.
        /// </summary>
        public string[] Files;

        /// <summary>
        /// Being a struct, copies still share the Files array and the SummariesInfo list.
        /// AggregateLossCalculator reports through CompletionStatus and leaves Result at its
        /// default.
        /// </summary>
        public EnumCalculationResult CompletionStatus;
        public string ErrorInfo;
        public EnumPeril PerilType;
        public int SimulationYears;
        public string LossTableName;
        public TimeSpan CalculationDuration;
        public string ModelVersionInfo;
        public string OriginatingTreeItemName;
        public bool IncludedStructureGroundupRetained;
        public List<AvailableTableInfo> SummariesInfo;
    }
}
