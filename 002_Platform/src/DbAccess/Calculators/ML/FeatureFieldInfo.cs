namespace Risk.Platform.DbAccess.Calculators.ML
{
	/// <summary>
	/// A field of a model's data dictionary and its usage in the mining schema
	/// </summary>
	public class FeatureFieldInfo
	{
		public string Name;
		public string DataType;
		/// <summary>
		/// Null when the field has no MiningField entry, or that entry has no usageType.
		/// </summary>
		public string UsageType;
	}
}
