/*
 * Hazard data for one wind event: integer-keyed fractions and the event's wind points.
 */
using System.Collections.Generic;
using Risk.Platform.Data;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Calculators
{
	internal class EventWindHazard : EventHazardBase
	{
		public Dictionary<int, double> Fracs;

		public List<WindPoint> Winds;
	}
}
