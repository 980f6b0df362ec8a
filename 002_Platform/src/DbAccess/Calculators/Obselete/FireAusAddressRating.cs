/*
 * Returns an integer rating for a latitude/longitude from a fixed, ordered list of raster regions.
 * The point is converted once to UTM, and each region is tested with either the UTM point or the
 * raw geographic point, depending on its projection. The first region whose box and zone contain
 * the point and whose rating is positive supplies the answer. The constructor must run first,
 * since it gives every region its base path and calls SetPs on it.
 */
using NLog;
using System;
using System.Collections.Generic;

namespace Risk.Platform.DbAccess.Calculators.Obselete
{
	class FireAusAddressRating
	{
		protected static Logger Logger = LogManager.GetLogger("FireAusAddressRating");

		/// <summary>
		/// Order matters: the eight UTM rasters are tried before the geographic raster covering
		/// longitudes 112 to 154 and latitudes -44 to -10, which acts as the fallback. Region is
		/// the UTM zone the raster's coordinates belong to; the geographic raster uses 0 to match
		/// the Region of the unprojected point.
		/// </summary>
		private readonly List<RasterRegionRating> _regionRatings = new List<RasterRegionRating>
		{
			new RasterRegionRating
			{
				Name = "Sydney",
				Projection = EnumProjection.Utm,
				Width = 13911,
				Height = 13535,
				MinX = 84878.256,
				MinY = 6038665,
				MaxX = 502208.256,
				MaxY = 6444715,
				Region = 56,
				FileName = "SYDNEY_BUSHLAND_DISTANCE_C5.dat"
			},
			new RasterRegionRating
			{
				Name = "Brisbane",
				Projection = EnumProjection.Utm,
				Width = 17410,
				Height = 15364,
				MinX = 402291.75,
				MinY = 6855922.75,
				MaxX = 650384.25,
				MaxY = 7074859.75,
				Region = 56,
				FileName = "BRISBANE_BUSHLAND_DISTANCE_C5.dat"
			},
			new RasterRegionRating
			{
				Name = "ACT",
				Projection = EnumProjection.Utm,
				Width = 15400,
				Height = 15000,
				MinX = 599711.25,
				MinY = 5904364.75,
				MaxX = 819161.25,
				MaxY = 6118114.75,
				Region = 55,
				FileName = "ACT_BUSHLAND_DISTANCE_C5.dat"
			},
			new RasterRegionRating
			{
				Name = "Melbourne East",
				Projection = EnumProjection.Utm,
				Width = 14200,
				Height = 14800,
				MinX = 315281.25,
				MinY = 5747130.25,
				MaxX = 517631.25,
				MaxY = 5958030.25,
				Region = 55,
				FileName = "MELBOURNE_EAST_BUSHLAND_DISTANCE_C5.dat"
			},
			new RasterRegionRating
			{
				Name = "Melbourne West",
				Projection = EnumProjection.Utm,
				Width = 12200,
				Height = 14400,
				MinX = 151263.75,
				MinY = 5747871.25,
				MaxX = 325113.75,
				MaxY = 5953071.25,
				Region = 55,
				FileName = "MELBOURNE_WEST_BUSHLAND_DISTANCE_C5.dat"
			},
			new RasterRegionRating
			{
				Name = "Hobart",
				Projection = EnumProjection.Utm,
				Width = 17898,
				Height = 15778,
				MinX = 386075.25,
				MinY = 5106336.25,
				MaxX = 641121.75,
				MaxY = 5331172.75,
				Region = 55,
				FileName = "HOBART_BUSHLAND_DISTANCE_C5.dat"
			},
			new RasterRegionRating
			{
				Name = "Adelaide",
				Projection = EnumProjection.Utm,
				Width = 17420,
				Height = 15260,
				MinX = 192503.25,
				MinY = 6058891.75,
				MaxX = 440738.25,
				MaxY = 6276346.75,
				Region = 54,
				FileName = "ADELAIDE_BUSHLAND_DISTANCE_C5.dat"
			},
			new RasterRegionRating
			{
				Name = "Perth",
				Projection = EnumProjection.Utm,
				Width = 17374,
				Height = 15466,
				MinX = 339933.75,
				MinY = 6376980.25,
				MaxX = 587513.25,
				MaxY = 6597370.75,
				Region = 50,
				FileName = "PERTH_BUSHLAND_DISTANCE_C5.dat"
			},
			new RasterRegionRating
			{
				Name = "Australia",
				Projection = EnumProjection.LatLong,
				Width = 50400,
				Height = 40800,
				MinX = 112,
				MinY = -44,
				MaxX = 154,
				MaxY = -10,
				Region = 0,
				FileName = "AUSTRALIA_BUSHLAND_DISTANCE_C5.dat"
			}
		};

		public FireAusAddressRating(string basePath)
		{
			foreach (var rasterRegionRating in _regionRatings)
			{
				rasterRegionRating.SetBasePath(basePath);
				rasterRegionRating.SetPs(
					"PASSPHRASE_PLACEHOLDER",
					"SALT_PLACEHOLDER");
			}
		}

		/// <summary>
		/// Latitude comes first in the arguments, while points store longitude as X.
		/// </summary>
		public int RiskRating(double latitude, double longitude)
		{
			var geogPoint = new Point { X = longitude, Y = latitude, Region = 0 };
			var utmPoint = GeogToUtm(latitude, longitude);
			foreach (var rasterRegion in _regionRatings)
			{
				// translate from lat-long to respective map projection based on map region
				Point mapPoint;
				switch (rasterRegion.Projection)
				{
					case EnumProjection.LatLong:
						mapPoint = geogPoint;
						break;
					case EnumProjection.Utm:
						mapPoint = utmPoint;
						break;
					default:
						throw new ArgumentException("Unknown Projection");
				}

				// tests whether the point in bounding box and local utm zone
				var isInRange = rasterRegion.IsInBoundingBox(mapPoint) && rasterRegion.Region == mapPoint.Region;
				if (isInRange)
				{
					var rating = rasterRegion.RiskRating(mapPoint);
					// A rating of zero or less does not end the search, so a point in a city box
					// with no positive value still reaches the later regions.
					if (rating > 0)
					{
						return rating;
					}
				}
			}
			// it's not within any of the map bounding boxes
			Logger.Error("The lat-long is outside Australia map bounds");
			// 1 is returned whenever no region yields a positive rating.
			return 1;
		}

		/// <summary>
		/// Produces easting, northing and the zone number by a series expansion about the zone's
		/// central meridian.
		/// </summary>
		private static Point GeogToUtm(double latd, double lngd)
		{
			// converts lat/long to UTM coords.  Equations from USGS Bulletin 1532
			// east Longitudes are positive, west longitudes are negative.
			// north latitudes are positive, south latitudes are negative

			// convert lat/long to radians
			var latr = latd * 0.017453292519943295;
			// Zones are 6 degrees wide. Longitude 151 gives 1 + Floor(331 / 6) = 56, with central
			// meridian 3 + 330 - 180 = 153; longitude 145 gives zone 55, with meridian 147.
			var zoneNumber = 1 + Math.Floor((lngd + 180) / 6);
			var lngOrigin = 3 + 6 * (zoneNumber - 1) - 180; // in middle of zone
			var sinLatr = Math.Sin(latr);
			var cosLatr = Math.Cos(latr);

			var temp1 = 2 * sinLatr * cosLatr;
			var temp2 = 2 * temp1 * (cosLatr * cosLatr - sinLatr * sinLatr);

			var tanLatr = Math.Tan(latr);
			var nu = 6378137 / Math.Sqrt(1 - 0.08181919083755378 * sinLatr * 0.08181919083755378 * sinLatr);
			var tsq = tanLatr * tanLatr;
			var emsq = 0.006739496741435946 * cosLatr * cosLatr;

			// lonx is the longitude offset from the zone's central meridian in radians, scaled by
			// the cosine of the latitude.
			var lonx = (lngd - lngOrigin) * 0.017453292519943295 * cosLatr;
			var merca = latr * 0.9983242984530031;
			merca -= temp1 * 0.0025146070602067045;
			merca += temp2 * 2.6390465936822075e-06;
			merca -= Math.Sin(6 * latr) * 3.41804608532564e-09;
			merca *= 6378137;

			var easting = 0.9996 * nu * lonx * (1 + lonx * lonx * ((1 - tsq + emsq) / 6 + lonx * lonx * (5 - (18 * tsq) + tsq * tsq + 72 * emsq - 0.3908908110032849) / 120));
			easting += 500000;

			var northing = 0.9996 * (merca - 0 + (nu * tanLatr * (lonx * lonx * (0.5 + lonx * lonx * ((5 - tsq + (9 * emsq) + (4 * emsq * emsq)) / 24 + lonx * lonx * (61 - (58 * tsq) + tsq * tsq + 600 * emsq - 2.2240339246738623) / 720)))));

			// Points south of the equator produce a negative northing, which is shifted up by
			// 10000000 so every northing is positive.
			if (northing < 0)
			{
				northing = 10000000 + northing;
			}
			return new Point { X = easting, Y = northing, Region = (int)zoneNumber };
		}
	}
}
