namespace Risk.Platform.Logic
{
	/// <summary>
	/// How a column is shown in a grid
	/// </summary>
	public class GridFormat
	{
		public string StringFormat;
		public string TextAlignment;
	}
}
