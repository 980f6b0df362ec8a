// Small working replacement for the KDTree library's SphericalDistanceFunctions, written from its callers in
// FloodAusCalculator: points are {latitude, longitude} in degrees, distances are great-circle metres.
using System;

namespace KDTree
{
	public class SphericalDistanceFunctions : DistanceFunctions
	{
		private const double EarthRadius = 6371000; // metres
		private const double Radians = Math.PI / 180;

		public double Distance(double[] p1, double[] p2)
		{
			var sinLat = Math.Sin((p2[0] - p1[0]) * Radians / 2);
			var sinLong = Math.Sin((p2[1] - p1[1]) * Radians / 2);
			var h = sinLat * sinLat + Math.Cos(p1[0] * Radians) * Math.Cos(p2[0] * Radians) * sinLong * sinLong;
			return 2 * EarthRadius * Math.Asin(Math.Min(1, Math.Sqrt(h)));
		}

		public double DistanceToRectangle(double[] point, double[] min, double[] max)
		{
			// any path into the box crosses its latitude span and, from outside its longitude span, one of its edge meridians
			var latitudeGap = Math.Max(0, Math.Max(min[0] - point[0], point[0] - max[0])) * Radians;
			var longitudeGap = 0.0;
			if (point[1] < min[1] || point[1] > max[1])
			{
				var cosLat = Math.Cos(point[0] * Radians);
				longitudeGap = Math.Asin(Math.Min(cosLat * Math.Abs(Math.Sin((point[1] - min[1]) * Radians)),
					cosLat * Math.Abs(Math.Sin((point[1] - max[1]) * Radians))));
			}
			return EarthRadius * Math.Max(latitudeGap, longitudeGap);
		}
	}
}
