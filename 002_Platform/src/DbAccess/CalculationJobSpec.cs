/*
 * Carries the inputs and run settings of one calculation job as plain settable properties, from
 * the portfolio and event set to threading, batch size and cancellation. It holds no logic, so
 * every rule about these values lies with the code that fills and reads it.
 */
using System.Collections.Generic;
using System.Threading;
using Risk.Platform.DbAccess.Calculators;
using Risk.Platform.EFModel;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess
{
    public class CalculationJobSpec
    {
        public Portfolio Portfolio { get; set; }
        public ResultPack ResultPack { get; set; }
        public StructureAggregate StructureAggregate { get; set; }

        public EnumPeril CalculationType { get; set; }
        public CalculationParameters Parameters { get; set; }
        public EventSetDescriptor EventSetDescriptor { get; set; }

        public int NoYears { get; set; }
        public string ResultsTableTag { get; set; }

        public IProgressActions NotificationObject { get; set; }
        public int ResultId { get; set; }
        public ICalculator Calculator { get; set; }
        public List<int> NotReadyResultaIds { get; set; }
        /// <summary>
        /// The job gets the source itself, not just its token, so whoever holds the job can also
        /// trigger the cancellation.
        /// </summary>
        public CancellationTokenSource CancelToken { get; set; }

        public bool SingleThreadCalculation { get; set; }
        public int BatchExposureSize { get; set; }
        public int MaxDegreeOfParallelism { get; set; }
        public bool IncludeStructureGroundupRetained { get; set; }
        public Dictionary<string, List<EnumResolution>> SummariesToGenerate { get; set; }
        public bool DoNotUseLocalCache { get; set; }
    }
}
