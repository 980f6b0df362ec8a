/*
 * Holds one event's damage quantile distributions, keyed by cover.
 */
using System.Collections.Generic;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Calculators
{
	internal class EventShakeHazard : EventHazardBase
	{
		public Dictionary<EnumCover, Quantiles> Quantiles;
	}
}
