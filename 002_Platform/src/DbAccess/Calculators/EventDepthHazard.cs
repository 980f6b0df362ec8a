/*
 * An event's flood hazard at a location, as bands of depth and fraction.
 */
using System.Collections.Generic;

namespace Risk.Platform.DbAccess.Calculators
{
	internal class EventDepthHazard : EventHazardBase
	{
		public List<DepthFraction> DepthFractions;
	}
}
