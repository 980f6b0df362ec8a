/*
 * Abstract base for host loss calculators: subclasses implement Gross for one location's losses
 * and exposure, and AccumulateToLayers. The logger, debug list, parallelism cap and per-model
 * progress map are static, so every subclass shares them.
 */
using NLog;
using Risk.Platform.Data;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Risk.Platform.DbAccess.Calculators.Host
{
	public abstract class HostCalculatorBase
	{
		protected static Logger Logger = LogManager.GetLogger("HostDamageBase");
		public static List<string> DebugLog = new List<string>();
		public static int MaxDegreeOfParallelism = 20;
		public abstract void Gross(LocationLosses locLoss, UniExposure exp, bool individualRisk);
		public abstract void AccumulateToLayers(LocationLosses locLoss);
		public static ConcurrentDictionary<ModelDescriptor, CalculationProgress> CalcProgress = new ConcurrentDictionary<ModelDescriptor, CalculationProgress>();
	}
}
