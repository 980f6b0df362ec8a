// Small working replacement for the KDTree library's KDTree<T>, written from its callers in FloodAusCalculator:
// a k-d tree of points and values that protobuf-net serialises, with a nearest-neighbour search.
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;

namespace KDTree
{
	[ProtoContract]
	public class KDTree<T>
	{
		[ProtoMember(1)]
		private int _dimensions;

		[ProtoMember(2, IsPacked = true)]
		private List<double> _coordinates = new List<double>();

		[ProtoMember(3)]
		private List<T> _values = new List<T>();

		// points in k-d order (the median of each range splits it), made again after points are added
		private int[] _order;
		private double[] _min;
		private double[] _max;
		private readonly object _orderLock = new object();

		public void AddPoint(double[] point, T value)
		{
			lock (_orderLock)
			{
				_dimensions = point.Length;
				_coordinates.AddRange(point);
				_values.Add(value);
				_order = null;
			}
		}

		/// <summary>
		/// The values of at most max points within threshold of point, nearest first.
		/// </summary>
		public NearestNeighbour<T> NearestNeighbors(double[] point, DistanceFunctions distanceFunction, int max, double threshold)
		{
			int[] order;
			double[] low, high;
			lock (_orderLock)
			{
				if (_order == null)
				{
					Build();
				}
				order = _order;
				low = (double[])_min.Clone();
				high = (double[])_max.Clone();
			}
			var found = new List<KeyValuePair<double, T>>();
			if (max > 0)
			{
				Search(order, 0, order.Length, 0, point, distanceFunction, max, threshold, low, high, found);
			}
			return new NearestNeighbour<T>(found);
		}

		private double Coordinate(int index, int axis)
		{
			return _coordinates[index * _dimensions + axis];
		}

		private void Build()
		{
			var order = Enumerable.Range(0, _values.Count).ToArray();
			_min = Enumerable.Range(0, _dimensions).Select(a => order.Min(i => Coordinate(i, a))).ToArray();
			_max = Enumerable.Range(0, _dimensions).Select(a => order.Max(i => Coordinate(i, a))).ToArray();
			Split(order, 0, order.Length, 0);
			_order = order;
		}

		private void Split(int[] order, int from, int to, int depth)
		{
			if (to - from < 2)
			{
				return;
			}
			var axis = depth % _dimensions;
			Array.Sort(order, from, to - from, Comparer<int>.Create((a, b) => Coordinate(a, axis).CompareTo(Coordinate(b, axis))));
			var middle = (from + to) / 2;
			Split(order, from, middle, depth + 1);
			Split(order, middle + 1, to, depth + 1);
		}

		// visits the points order[from, to), all within the box [low, high], keeping the nearest max in found
		private void Search(int[] order, int from, int to, int depth, double[] point, DistanceFunctions distanceFunction,
			int max, double threshold, double[] low, double[] high, List<KeyValuePair<double, T>> found)
		{
			if (from >= to)
			{
				return;
			}
			var bound = distanceFunction.DistanceToRectangle(point, low, high);
			if (bound > threshold || (found.Count == max && bound >= found[max - 1].Key))
			{
				return;
			}

			var middle = (from + to) / 2;
			var index = order[middle];
			var nodePoint = Enumerable.Range(0, _dimensions).Select(a => Coordinate(index, a)).ToArray();
			var distance = distanceFunction.Distance(point, nodePoint);
			if (distance <= threshold && (found.Count < max || distance < found[max - 1].Key))
			{
				var at = found.FindIndex(f => f.Key > distance);
				found.Insert(at < 0 ? found.Count : at, new KeyValuePair<double, T>(distance, _values[index]));
				if (found.Count > max)
				{
					found.RemoveAt(max);
				}
			}

			var axis = depth % _dimensions;
			var split = nodePoint[axis];
			void SearchLower()
			{
				var saved = high[axis];
				high[axis] = split;
				Search(order, from, middle, depth + 1, point, distanceFunction, max, threshold, low, high, found);
				high[axis] = saved;
			}
			void SearchUpper()
			{
				var saved = low[axis];
				low[axis] = split;
				Search(order, middle + 1, to, depth + 1, point, distanceFunction, max, threshold, low, high, found);
				low[axis] = saved;
			}
			// the nearer side first
			if (point[axis] < split)
			{
				SearchLower();
				SearchUpper();
			}
			else
			{
				SearchUpper();
				SearchLower();
			}
		}
	}
}
