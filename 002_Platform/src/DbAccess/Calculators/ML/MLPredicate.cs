namespace Risk.Platform.DbAccess.Calculators.ML
{
	/// <summary>
	/// A node predicate: either a fixed truth value, or a comparison of one feature with a number or a set of categories
	/// </summary>
	public class MLPredicate
	{
		/// <summary>
		/// True or False for a predicate that does not look at the features, otherwise null
		/// </summary>
		public bool? TruthValue;
		public string Var;
		public Comparison Op;
		public double Val;
		/// <summary>
		/// The category set of a categorical predicate, one bit per category
		/// </summary>
		public byte Cats;
		public EnumFeatureType FeatureType;

		public bool Eval(MLFeatureSet input)
		{
			if (TruthValue != null)
				return TruthValue.Value;
			// The category byte goes in boxed as a byte and the threshold as a double, so the
			// feature set can tell categorical from numerical by the value's type. Fixed truth
			// values never look at the features.
			if (FeatureType == EnumFeatureType.Categorical)
				return input.Eval(Var, Op, Cats);
			return input.Eval(Var, Op, Val);
		}
	}
}
