/*
 * Plain settings object for a loss run, with no logic of its own. LossCalculators reads its
 * EventSet peril and country, Portfolio table name, BatchExposureSize and Parameters, then hands
 * the whole spec to the calculator it builds.
 */
using System.Collections.Generic;
using Risk.Platform.EFModel;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Calculators
{
    /// <summary>
    /// For use with the LossCalculators.GetLossCalculator[ForHost] methods
    /// </summary>
    public class LossCalculationSpec
    {
        public Portfolio Portfolio;
        public CalculationParameters Parameters;
        public EventSetDescriptor EventSet;
        public int SimulationYears;
        public string ResultTag;
        public bool SingleThreadCalcualtion;
        public int BatchExposureSize;
        public int MaxDegreeOfParallelism;
        public Dictionary<string, List<EnumResolution>> SummariesToGenerate;
        public bool DoNotUseLocalCache;
        public bool IncludeStructureGroundupRetained;
    }
}
