using System.Collections.Generic;

namespace Risk.Platform.DbAccess.Calculators.ML
{
	/// <summary>
	/// A tree node: the predicate that leads into it, its score, and its children (none for a leaf)
	/// </summary>
	public class MLNode
	{
		public MLPredicate Pred;
		/// <summary>
		/// Null when the PMML node has no score attribute. Evaluation throws if it stops on such a
		/// node.
		/// </summary>
		public double? Score;
		public List<MLNode> Children = new List<MLNode>();
		/// <summary>
		/// Levels below this node (0 for a leaf)
		/// </summary>
		public int Max_Depth;
	}
}
