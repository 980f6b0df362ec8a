/*
 * Translates a PMML segmentation's multipleModelMethod into the ensemble aggregation enum, by
 * exact, case-sensitive match.
 */
using System;

namespace Risk.Platform.DbAccess.Calculators.ML
{
	public static class Utils
	{
		/// <summary>
		/// Maps a PMML Segmentation multipleModelMethod to the aggregation method
		/// </summary>
		public static EnumEnsembleAggregationMethod ToAggregationMethod(string multipleModelMethod)
		{
			switch (multipleModelMethod)
			{
				case "average":
					return EnumEnsembleAggregationMethod.Average;
				case "majorityVote":
					return EnumEnsembleAggregationMethod.MajorityVote;
				case "weightedAverage":
					return EnumEnsembleAggregationMethod.WeightedAverage;
			}
			// Any other value, null included, falls through every case and is refused here rather
			// than given a default.
			throw new NotSupportedException("Unsupported ensemble aggregation method: " + multipleModelMethod);
		}
	}
}
