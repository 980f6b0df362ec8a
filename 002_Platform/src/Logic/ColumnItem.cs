using System.Collections.Generic;

namespace Risk.Platform.Logic
{
	/// <summary>
	/// One column of the exposure or structure data: how it is read, stored and shown
	/// </summary>
	public class ColumnItem
	{
		/// <summary>
		/// ColumnStore matches portfolio and structure columns on this id, and resolution columns
		/// on Descriptor.DbColumnName.
		/// </summary>
		public string ColumnId;
		public List<string> UsedInCountries;
		public InputFormat InputFormat;
		public ColumnDescriptor Descriptor;
		public GridFormat Format;
	}
}
