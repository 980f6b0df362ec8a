/*
 * Plain latitude/longitude value types; Rect takes its edges from a bottom-left and a top-right
 * Point.
 */
namespace Risk.Platform.DbAccess.Accessors
{
	internal struct Rect
	{
		public double Left;
		public double Right;
		public double Top;
		public double Bottom;

		public Rect(Point bottomLeft, Point topRight)
		{
			// Left and Right come from longitudes, Top and Bottom from latitudes.
			Left = bottomLeft.Longitude;
			Right = topRight.Longitude;
			Top = topRight.Latitude;
			Bottom = bottomLeft.Latitude;
		}
	}

	internal struct Point
	{
		public double Latitude;
		public double Longitude;

		public Point(double latitude, double longitude)
		{
			Latitude = latitude;
			Longitude = longitude;
		}
	}
}
