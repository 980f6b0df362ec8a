namespace Risk.Platform.DbAccess.Calculators.ML
{
	/// <summary>
	/// The features of one exposure that a machine-learning vulnerability scores
	/// </summary>
	public abstract class MLFeatureSet
	{
		/// <summary>
		/// Tests a feature against a predicate's value: a double for numerical features, a category byte for categorical ones
		/// </summary>
		public abstract bool Eval(string varName, Comparison op, object val);
	}
}
