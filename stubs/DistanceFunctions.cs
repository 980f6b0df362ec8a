// Small working replacement for the KDTree library's DistanceFunctions, written from its callers in FloodAusCalculator.
namespace KDTree
{
	public interface DistanceFunctions
	{
		/// <summary>
		/// Distance between two points.
		/// </summary>
		double Distance(double[] p1, double[] p2);

		/// <summary>
		/// A lower bound of the distance from a point to any point of the box [min, max].
		/// </summary>
		double DistanceToRectangle(double[] point, double[] min, double[] max);
	}
}
