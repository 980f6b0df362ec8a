namespace Risk.Platform.DbAccess.Calculators.ML
{
	/// <summary>
	/// One tree of an ensemble: its root node, and the predicate that says whether the tree takes part
	/// </summary>
	public class MLTree
	{
		public MLNode Root;
		/// <summary>
		/// Parsed from the Segment element itself. When it is false, the tree adds no score.
		/// </summary>
		public MLPredicate Pred;
	}
}
