using System;

namespace Risk.Platform.Logic
{
	/// <summary>
	/// Names of the deductible and limit types, as the deductible_type and limit_type columns hold them
	/// </summary>
	public static class EnumDeductibleLimitTypeUtil
	{
		public static string GetDeductibleLimitTypeName(EnumDeductibleLimitType type)
		{
			return type.ToString();
		}

		public static EnumDeductibleLimitType GetDeductibleLimitType(string name)
		{
			// Matching ignores case. An unknown name throws ArgumentException and null throws
			// ArgumentNullException; a numeric string parses even when no member has that value.
			return (EnumDeductibleLimitType)Enum.Parse(typeof(EnumDeductibleLimitType), name, true);
		}
	}
}
