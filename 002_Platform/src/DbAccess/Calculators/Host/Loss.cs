/*
 * Value holders for simulated losses. Loss keeps one set of loss amounts and claim-ratio
 * statistics. CoverLosses holds one Loss per cover plus an aggregate for a single event and year,
 * LocationLosses adds a location identity, and CalculationProgress tracks the counts and times of
 * a run.
 */
using Risk.Platform.Data;
using Risk.Platform.Logic;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Risk.Platform.DbAccess.Calculators.Host
{
	[Serializable]
	public class Loss
	{
		public double GroundupAMean;
		public double GroundupAStD;
		public double Groundup;
		public double Gross;
		public double Retained;
		public double Extra;
		public double ClaimRatio;

		// Additional info for probabilistic CR
		public double ClaimRatioAMean;
		public double ClaimRatioAVar; // no need for Standard deviation;

		/// <summary>
		/// Copies each of the nine doubles, so the clone can be changed without touching the
		/// source.
		/// </summary>
		public Loss Clone()
		{
			return new Loss()
			{
				GroundupAMean = GroundupAMean,
				GroundupAStD = GroundupAStD,
				Groundup = Groundup,
				Gross = Gross,
				Retained = Retained,
				Extra = Extra,
				ClaimRatio = ClaimRatio,
				// Additional info for probabilistic CR
				ClaimRatioAMean = ClaimRatioAMean,
				ClaimRatioAVar = ClaimRatioAVar
			};
		}
	}

	[Serializable]
	public class CoverLosses
	{
		public int EventId;
		public int YearNum;
		public Loss AggregateLossCover = new Loss();
		public Dictionary<EnumCover, Loss> Losses;
		public HostProperties HostProps;
		/// <summary>
		/// Deep-copies the aggregate loss and every per-cover Loss, leaves Losses null when it is
		/// null, and shares HostProps by reference with the source.
		/// </summary>
		public CoverLosses Clone()
		{
			var ret = new CoverLosses();
			ret.EventId = EventId;
			ret.YearNum = YearNum;
			ret.AggregateLossCover = AggregateLossCover.Clone();
			if (Losses != null)
			{
				ret.Losses = Losses.ToDictionary(x => x.Key, x => x.Value.Clone());
			}
			ret.HostProps = HostProps;
			return ret;
		}
	}

	[Serializable]
	public class LocationLosses : CoverLosses
	{
		public string LocId;
		public int OriginId; // used for damage model comparison (gross and net must match exactly the "original" model e.g., GeoScience + LRM)
	}

	public class CalculationProgress
	{
		public int TotalLocations;
		public int ProcessedLocations;
		public int SkippedLocations;
		public DateTime StartTime;
		public DateTime StopTime;
	}
}
