using System;
using Risk.Platform.Data;
using Risk.Platform.DbAccess.Import;

namespace Risk.Platform.Logic
{
	/// <summary>
	/// How a column's input is read: its type, whether it is required, its default and where its value goes
	/// </summary>
	public class InputFormat
	{
		/// <summary>
		/// Type the column's text is converted to.
		/// </summary>
		public Type TargetType;
		public bool IsRequired;
		public bool DefaultToNull;
		public bool DoNotWarnBlanks;
		public bool UseExternalDefault;
		public string DefaultString;
		public decimal DefaultDecimal;
		public decimal? DefaultDecimalOrNull;
		public int DefaultInt;
		public bool DefaultBool;
		public int MinInt;
		public int MaxInt;
		public string[] ValidStrings;
		/// <summary>
		/// Each setter writes a parsed value into the location or financial properties.
		/// </summary>
		public Action<LocationProperties, decimal> LocPropertyDecimalSetter;
		public Action<LocationProperties, int> LocPropertyIntSetter;
		public Action<LocationProperties, bool> LocPropertyBoolSetter;
		public Action<FinancialProperties, string> FinPropertyStringSetter;
	}
}
