// Small working replacement for the KDTree library's NearestNeighbour<T>, written from its callers in FloodAusCalculator.
using System.Collections.Generic;

namespace KDTree
{
	/// <summary>
	/// The neighbours found by KDTree.NearestNeighbors, nearest first.
	/// </summary>
	public class NearestNeighbour<T>
	{
		private readonly List<KeyValuePair<double, T>> _found;
		private int _index = -1;

		internal NearestNeighbour(List<KeyValuePair<double, T>> found)
		{
			_found = found;
		}

		public T Current
		{
			get { return _found[_index].Value; }
		}

		public double CurrentDistance
		{
			get { return _found[_index].Key; }
		}

		public bool MoveNext()
		{
			return ++_index < _found.Count;
		}
	}
}
