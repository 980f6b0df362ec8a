// Small working replacement for the proj.4 binding's Projection class, written from its caller in QuakeNzLatLongLookup:
// WGS84 longitude/latitude (degrees) to the New Zealand Map Grid on NZGD49 (metres). The datum shift (proj's nzgd49
// towgs84 parameters) is handed on to ProjNET, which has no NZMG; the NZMG polynomials are LINZ's, as proj has them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using ProjNet.CoordinateSystems.Transformations;
using AngularUnit = ProjNet.CoordinateSystems.AngularUnit;
using AxisInfo = ProjNet.CoordinateSystems.AxisInfo;
using AxisOrientationEnum = ProjNet.CoordinateSystems.AxisOrientationEnum;
using CoordinateSystemFactory = ProjNet.CoordinateSystems.CoordinateSystemFactory;
using DatumType = ProjNet.CoordinateSystems.DatumType;
using Ellipsoid = ProjNet.CoordinateSystems.Ellipsoid;
using GeographicCoordinateSystem = ProjNet.CoordinateSystems.GeographicCoordinateSystem;
using PrimeMeridian = ProjNet.CoordinateSystems.PrimeMeridian;
using Wgs84ConversionInfo = ProjNet.CoordinateSystems.Wgs84ConversionInfo;

public class Projection
{
	private static readonly double[] Psi =
		{ .6399175073, -.1358797613, .063294409, -.02526853, .0117879, -.0055161, .0026906, -.001333, .00067, -.00034 };

	private static readonly Complex[] B =
	{
		new Complex(.7557853228, 0), new Complex(.249204646, .003371507), new Complex(-.001541739, .041058560),
		new Complex(-.10162907, .01727609), new Complex(-.26623489, -.36249218), new Complex(-.6870983, -1.1651967)
	};

	private readonly bool _isNzmg;
	private readonly bool _isNzgd49;
	private readonly double _lat0, _lon0, _x0, _y0;

	/// <summary>
	/// This stub accepts only the longlat WGS84 and NZMG NZGD49 parameters and throws
	/// NotSupportedException for any other, whereas proj.4 accepts many projections and datums.
	/// </summary>
	public Projection(string proj4)
	{
		var intl = false;
		foreach (var parameter in proj4.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
		{
			var pair = parameter.Split('=');
			switch (parameter)
			{
				case "+proj=longlat": case "+ellps=WGS84": case "+datum=WGS84": case "+units=m": case "+no_defs": break;
				case "+proj=nzmg": _isNzmg = true; break;
				case "+ellps=intl": intl = true; break;
				case "+datum=nzgd49": _isNzgd49 = true; break;
				default:
					switch (pair[0])
					{
						case "+lat_0": _lat0 = Number(pair[1]); break;
						case "+lon_0": _lon0 = Number(pair[1]); break;
						case "+x_0": _x0 = Number(pair[1]); break;
						case "+y_0": _y0 = Number(pair[1]); break;
						default: throw new NotSupportedException("Projection parameter " + parameter);
					}
					break;
			}
		}
		if (intl != _isNzgd49 || _isNzmg != _isNzgd49)
		{
			throw new NotSupportedException("Projection " + proj4);
		}
	}

	/// <summary>
	/// Transforms xs (longitudes, eastings) and ys (latitudes, northings) in place from src to dst.
	/// </summary>
	public static void Transform(Projection src, Projection dst, double[] xs, double[] ys)
	{
		// This stub refuses a projected source, whereas proj.4 can invert NZMG back to longitude
		// and latitude.
		if (src._isNzmg)
		{
			throw new NotSupportedException("Transform from a projected system");
		}
		if (src._isNzgd49 != dst._isNzgd49)
		{
			new CoordinateTransformationFactory().CreateFromCoordinateSystems(src.Geographic(), dst.Geographic())
				.MathTransform.Transform(xs.AsSpan(), ys.AsSpan());
		}
		if (dst._isNzmg)
		{
			for (var i = 0; i < xs.Length; i++)
			{
				var t = dst.ToNzmg(xs[i], ys[i]);
				xs[i] = t.Key;
				ys[i] = t.Value;
			}
		}
	}

	private static double Number(string value)
	{
		return double.Parse(value, CultureInfo.InvariantCulture);
	}

	private GeographicCoordinateSystem Geographic()
	{
		if (!_isNzgd49)
		{
			return GeographicCoordinateSystem.WGS84;
		}
		var factory = new CoordinateSystemFactory();
		var datum = factory.CreateHorizontalDatum("NZGD49", DatumType.HD_Geocentric, Ellipsoid.International1924,
			new Wgs84ConversionInfo(59.47, -5.04, 187.44, 0.47, -0.1, 1.024, -4.5993));
		return factory.CreateGeographicCoordinateSystem("NZGD49", AngularUnit.Degrees, datum, PrimeMeridian.Greenwich,
			new AxisInfo("Lon", AxisOrientationEnum.East), new AxisInfo("Lat", AxisOrientationEnum.North));
	}

	// NZMG: isometric latitude difference as a series in 1e5 arc-seconds of latitude, then a complex polynomial
	private KeyValuePair<double, double> ToNzmg(double longitude, double latitude)
	{
		var dLat = (latitude - _lat0) * 3600e-5;
		var psi = 0.0;
		for (var n = Psi.Length - 1; n >= 0; n--)
		{
			psi = (psi + Psi[n]) * dLat;
		}
		var theta = new Complex(psi, (longitude - _lon0) * Math.PI / 180);
		var z = Complex.Zero;
		for (var n = B.Length - 1; n >= 0; n--)
		{
			z = (z + B[n]) * theta;
		}
		return new KeyValuePair<double, double>(_x0 + Ellipsoid.International1924.SemiMajorAxis * z.Imaginary,
			_y0 + Ellipsoid.International1924.SemiMajorAxis * z.Real);
	}
}
