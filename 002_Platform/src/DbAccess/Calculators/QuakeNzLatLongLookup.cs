/*
 * Maps a WGS84 latitude/longitude to an earthquake grid cell id and, optionally, a liquefaction
 * byte for New Zealand. A point is first projected to NZ Map Grid metres, and a quadtree returns
 * the cell that contains it. The quadtree is built once, on first use, from the SQLite grid table,
 * and the cell's id must parse as an integer or the result carries -1. Liquefaction comes from a
 * static list of 32 raster tiles in the same metric grid: the first tile whose box strictly
 * contains the point supplies the byte. A tile's file is read, decrypted and Snappy-decompressed
 * only the first time that tile is sampled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using NLog;
using Risk.Platform.Logic;
using Snappy;

namespace Risk.Platform.DbAccess.Calculators
{
    /// <summary>
    /// All lookup data lives in static fields, shared by every instance and built once by the
    /// static constructor; only the two projections are per instance.
    /// </summary>
    internal class QuakeNzLatLongLookup
    {
        // Logger
        private static readonly Logger Logger;

        // The Quadtree (from SQLite database)
        private static readonly SQLiteConnection SqliteConnection;
        /// <summary>
        /// Lazy with the default thread-safe mode, so concurrent first lookups build the quadtree
        /// once; if building throws, the Lazy caches that exception and rethrows it on every later
        /// access.
        /// </summary>
        private static readonly Lazy<QuadTree> QuakeGrid;

        /// <summary>
        /// Liquefaction tiles searched in list order by LookupLiquefaction; each tile holds its own
        /// lazily loaded byte raster.
        /// </summary>
        private static readonly List<RasterRegionRating> RegionRatings;

        static QuakeNzLatLongLookup()
        {
            // Tiles sit on a regular lattice in metres. The first index in each name steps MinX by
            // one tile width (about 125561.55), and the second steps the Y range down by one tile
            // height (about 171813.47). Neighbours share an edge exactly; for example, nzTest_0_6
            // MinY equals nzTest_0_7 MaxY. Every tile is 7832 by 10717 pixels, so each pixel
            // covers about 16.03 m on both axes.
            RegionRatings = new List<RasterRegionRating>
            {
                new RasterRegionRating
                {
                    // Projection EPSG 27200 is the New Zealand Map Grid, the same grid _dstProj
                    // produces, so projected points compare directly with these bounds.
                    Name = "nzTest_0_6",
                    FileName = @"quakenz\nzTest_0_6.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 1998778.06616186,
                    MinY = 5556413.44680917,
                    MaxX = 2124339.61229839,
                    MaxY = 5728226.91590328,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_0_7",
                    FileName = @"quakenz\nzTest_0_7.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 1998778.06616186,
                    MinY = 5384599.97771507,
                    MaxX = 2124339.61229839,
                    MaxY = 5556413.44680917,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_1_5",
                    FileName = @"quakenz\nzTest_1_5.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2124339.61229839,
                    MinY = 5728226.91590328,
                    MaxX = 2249901.1584349,
                    MaxY = 5900040.38499728,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_1_6",
                    FileName = @"quakenz\nzTest_1_6.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2124339.61229839,
                    MinY = 5556413.44680917,
                    MaxX = 2249901.1584349,
                    MaxY = 5728226.91590328,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_1_7",
                    FileName = @"quakenz\nzTest_1_7.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2124339.61229839,
                    MinY = 5384599.97771507,
                    MaxX = 2249901.1584349,
                    MaxY = 5556413.44680917,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_2_4",
                    FileName = @"quakenz\nzTest_2_4.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2249901.1584349,
                    MinY = 5900040.38499728,
                    MaxX = 2375462.7045714,
                    MaxY = 6071853.85409138,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_2_5",
                    FileName = @"quakenz\nzTest_2_5.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2249901.1584349,
                    MinY = 5728226.91590328,
                    MaxX = 2375462.7045714,
                    MaxY = 5900040.38499728,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_2_6",
                    FileName = @"quakenz\nzTest_2_6.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2249901.1584349,
                    MinY = 5556413.44680917,
                    MaxX = 2375462.7045714,
                    MaxY = 5728226.91590328,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_2_7",
                    FileName = @"quakenz\nzTest_2_7.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2249901.1584349,
                    MinY = 5384599.97771507,
                    MaxX = 2375462.7045714,
                    MaxY = 5556413.44680917,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_3_0",
                    FileName = @"quakenz\nzTest_3_0.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2375462.7045714,
                    MinY = 6587294.26137367,
                    MaxX = 2501024.25070791,
                    MaxY = 6759107.73046777,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_3_3",
                    FileName = @"quakenz\nzTest_3_3.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2375462.7045714,
                    MinY = 6071853.85409138,
                    MaxX = 2501024.25070791,
                    MaxY = 6243667.32318547,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_3_4",
                    FileName = @"quakenz\nzTest_3_4.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2375462.7045714,
                    MinY = 5900040.38499728,
                    MaxX = 2501024.25070791,
                    MaxY = 6071853.85409138,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_3_5",
                    FileName = @"quakenz\nzTest_3_5.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2375462.7045714,
                    MinY = 5728226.91590328,
                    MaxX = 2501024.25070791,
                    MaxY = 5900040.38499728,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_3_6",
                    FileName = @"quakenz\nzTest_3_6.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2375462.7045714,
                    MinY = 5556413.44680917,
                    MaxX = 2501024.25070791,
                    MaxY = 5728226.91590328,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_4_0",
                    FileName = @"quakenz\nzTest_4_0.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2501024.25070791,
                    MinY = 6587294.26137367,
                    MaxX = 2626585.79684444,
                    MaxY = 6759107.73046777,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_4_1",
                    FileName = @"quakenz\nzTest_4_1.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2501024.25070791,
                    MinY = 6415480.79227957,
                    MaxX = 2626585.79684444,
                    MaxY = 6587294.26137367,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_4_2",
                    FileName = @"quakenz\nzTest_4_2.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2501024.25070791,
                    MinY = 6243667.32318547,
                    MaxX = 2626585.79684444,
                    MaxY = 6415480.79227957,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_4_3",
                    FileName = @"quakenz\nzTest_4_3.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2501024.25070791,
                    MinY = 6071853.85409138,
                    MaxX = 2626585.79684444,
                    MaxY = 6243667.32318547,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_4_4",
                    FileName = @"quakenz\nzTest_4_4.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2501024.25070791,
                    MinY = 5900040.38499728,
                    MaxX = 2626585.79684444,
                    MaxY = 6071853.85409138,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_4_5",
                    FileName = @"quakenz\nzTest_4_5.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2501024.25070791,
                    MinY = 5728226.91590328,
                    MaxX = 2626585.79684444,
                    MaxY = 5900040.38499728,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_4_6",
                    FileName = @"quakenz\nzTest_4_6.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2501024.25070791,
                    MinY = 5556413.44680917,
                    MaxX = 2626585.79684444,
                    MaxY = 5728226.91590328,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_5_0",
                    FileName = @"quakenz\nzTest_5_0.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2626585.79684444,
                    MinY = 6587294.26137367,
                    MaxX = 2752147.3429808,
                    MaxY = 6759107.73046777,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_5_1",
                    FileName = @"quakenz\nzTest_5_1.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2626585.79684444,
                    MinY = 6415480.79227957,
                    MaxX = 2752147.3429808,
                    MaxY = 6587294.26137367,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_5_2",
                    FileName = @"quakenz\nzTest_5_2.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2626585.79684444,
                    MinY = 6243667.32318547,
                    MaxX = 2752147.3429808,
                    MaxY = 6415480.79227957,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_5_3",
                    FileName = @"quakenz\nzTest_5_3.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2626585.79684444,
                    MinY = 6071853.85409138,
                    MaxX = 2752147.3429808,
                    MaxY = 6243667.32318547,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_5_4",
                    FileName = @"quakenz\nzTest_5_4.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2626585.79684444,
                    MinY = 5900040.38499728,
                    MaxX = 2752147.3429808,
                    MaxY = 6071853.85409138,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_6_1",
                    FileName = @"quakenz\nzTest_6_1.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2752147.3429808,
                    MinY = 6415480.79227957,
                    MaxX = 2877708.8891173,
                    MaxY = 6587294.26137367,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_6_2",
                    FileName = @"quakenz\nzTest_6_2.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2752147.3429808,
                    MinY = 6243667.32318547,
                    MaxX = 2877708.8891173,
                    MaxY = 6415480.79227957,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_6_3",
                    FileName = @"quakenz\nzTest_6_3.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2752147.3429808,
                    MinY = 6071853.85409138,
                    MaxX = 2877708.8891173,
                    MaxY = 6243667.32318547,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_6_4",
                    FileName = @"quakenz\nzTest_6_4.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2752147.3429808,
                    MinY = 5900040.38499728,
                    MaxX = 2877708.8891173,
                    MaxY = 6071853.85409138,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_7_2",
                    FileName = @"quakenz\nzTest_7_2.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2877708.8891173,
                    MinY = 6243667.32318547,
                    MaxX = 3003270.4352538,
                    MaxY = 6415480.79227957,
                    Region = 0
                },
                new RasterRegionRating
                {
                    Name = "nzTest_7_3",
                    FileName = @"quakenz\nzTest_7_3.dat",
                    Projection = EnumProjection.Epsg27200,
                    Width = 7832,
                    Height = 10717,
                    MinX = 2877708.8891173,
                    MinY = 6071853.85409138,
                    MaxX = 3003270.4352538,
                    MaxY = 6243667.32318547,
                    Region = 0
                }
            };

            // Must run before any tile's Ratings is read, because Load combines _basePath with
            // FileName; before this, _basePath is empty and files would resolve against the
            // working directory.
            foreach (var rr in RegionRatings)
                rr.SetBasePath(LocalStorage.LocalBasePath);

            Logger = LogManager.GetLogger("LossCalculator");
            // The connection is only created here; it is opened and closed inside LoadQuakeGrid
            // when the quadtree is first needed.
            SqliteConnection = new SQLiteConnection("Data Source=" + Path.Combine(LocalStorage.LocalBasePath, "quakenz/quakenz2.s3db"));
            // Deferring the load keeps the static constructor cheap; the database is touched only
            // on the first LookupLatLongProps call.
            QuakeGrid = new Lazy<QuadTree>(() => LoadQuakeGrid(SqliteConnection));
        }

        /// <summary>
        /// Source system: plain WGS84 longitude/latitude in degrees.
        /// </summary>
        private readonly Projection _srcProj = new Projection("+proj=longlat +ellps=WGS84 +datum=WGS84 +no_defs");

        /// <summary>
        /// Target system: New Zealand Map Grid on NZGD49 in metres, matching the tile bounds and
        /// the grid table's centroids.
        /// </summary>
        private readonly Projection _dstProj =
            new Projection(
                "+proj=nzmg +lat_0=-41 +lon_0=173 +x_0=2510000 +y_0=6023150 +ellps=intl +datum=nzgd49 +units=m +no_defs");


        /// <summary>
        /// Builds the quadtree from every row of the grid table. Once all rows are in, it confirms
        /// the load with PostLoadTest, so a bad or empty table fails here rather than producing
        /// silent misses later.
        /// </summary>
        private static QuadTree LoadQuakeGrid(SQLiteConnection dbConnection)
        {
            var quadTree = new QuadTree(32, 46, 2004976.243, 5313399.647, 16000);

            // Opened here and closed at the end of the method, so each call leaves the connection
            // closed again.
            dbConnection.Open();
            using (var command = new SQLiteCommand("PRAGMA key = \"YOUR_DATABASE_KEY\";", dbConnection))
                command.ExecuteNonQuery();

            // Reads the id, centroid_x, centroid_y and size columns by name from each row.
            using (var cmd = new SQLiteCommand("select * from grid", dbConnection))
            {
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Ids are kept as strings here; LookupLatLongProps later parses them to
                        // int and treats a non-numeric id as a failed lookup.
                        var cellId = Convert.ToString(reader["id"]);
                        var dX = Convert.ToDouble(reader["centroid_x"]);
                        var dY = Convert.ToDouble(reader["centroid_y"]);
                        // Half the cell size is passed to the tree, with floating division so odd
                        // sizes keep the half: size 25 gives 12.5, and size 16000 gives 8000.
                        var d = Convert.ToInt32(reader["size"]) / 2.0;

                        quadTree.Load(cellId, dX, dY, d);
                    }
                }
            }
            dbConnection.Close();

            // A failed post-load check turns into a DataException, which the Lazy caches for all
            // later lookups.
            if (!quadTree.PostLoadTest())
                throw new DataException("Error loading QuakeNz grid");
            return quadTree;
        }

        // converts lat/long to NZMG (NZGD49 grid reference)
        private Point LatLongToMetres(double latitude, double longitude)
        {
            // Transform works in place on arrays, so single-element arrays carry one point in and
            // out; longitude goes in the x array and latitude in the y array.
            double[] longs = { longitude };
            double[] lats = { latitude };
            // After this call longs[0] holds easting and lats[0] holds northing, both in NZMG
            // metres.
            Projection.Transform(_srcProj, _dstProj, longs, lats);
            return new Point // Metres
            {
                X = longs[0],
                Y = lats[0]
            };
        }

        /// <summary>
        /// Returns the grid cell id and liquefaction byte for a point. CellIdId is -1 when no cell
        /// contains the point or the cell's id is not an integer. Liquefaction is looked up only
        /// when includeLiquefaction is true and is otherwise 0.
        /// </summary>
        public AddressIdProps LookupLatLongProps(double latitude, double longitude, bool includeLiquefaction)
        {
            var metres = LatLongToMetres(latitude, longitude);
            // First access to QuakeGrid.Value builds the tree from the database; later calls reuse
            // it.
            var cell = QuakeGrid.Value.Lookup(metres.X, metres.Y);

            // A null cell means the projected point lies outside every loaded cell, for example a
            // coordinate off the New Zealand grid.
            if (cell == null)
            {
                // So the code will not try to do anything silly with this id
                // and fail miserably
                return new AddressIdProps()
                {
                    CellIdId = -1
                };
            }

            // A cell that was not loaded is only logged; execution continues, and the id parse
            // below decides whether the result is usable.
            if (!cell.WasLoaded)
            {
                Logger.Error(" error decoding cell id: " + cell.Lat + ", " + cell.Long);
            }
            int cellIdValue;
            // A non-numeric or empty CellId yields -1 with liquefaction 0, even when
            // includeLiquefaction was requested.
            if (!int.TryParse(cell.CellId, out cellIdValue))
            {
                Logger.Info("NZ Grid lookup failed for lat, long " + latitude + ", " + longitude);
                return new AddressIdProps() { CellIdId = -1, LiquefactionPotential = 0 };
            }

            // So, not all cells have liquefaction data (we assume the cells with
            // no liquefaction data have no liquefaction value)
            var liquefactionPotential = (byte) 0;
            // The projected metres are reused, so the raster is sampled in the same grid as the
            // cell lookup.
            if (includeLiquefaction)
                liquefactionPotential = LookupLiquefaction(metres);

            // we have found any cell that includes the point. There is only
            // one cell that could include our point, so return that cell id + liquefaction
            return new AddressIdProps()
            {
                CellIdId = cellIdValue,
                LiquefactionPotential = liquefactionPotential
            };
        }

        /// <summary>
        /// Returns the byte from the first tile, in RegionRatings order, whose box strictly
        /// contains the point. FirstOrDefault yields 0 when no tile matches, including points lying
        /// exactly on a shared tile edge. A stored rating of 0 and "no tile" therefore give the
        /// same result.
        /// </summary>
        private byte LookupLiquefaction(Point pt)
        {
            // go through the raster grid list to find a matching region for liquefaction data

            return RegionRatings
                .Where(regionRating => regionRating.IsInBoundingBox(pt))
                .Select(regionRating => regionRating.RiskRating(pt))
                .FirstOrDefault();
        }
    }

    /// <summary>
    /// One rectangular raster tile: a Width by Height byte grid stretched over the MinX..MaxX and
    /// MinY..MaxY box in the tile's projection, loaded from an encrypted, compressed file on first
    /// use.
    /// </summary>
    internal class RasterRegionRating
    {
        /// <summary>
        /// Created in the constructor around Load, so a tile's file is read only when RiskRating is
        /// first called on it; all later reads share the same array.
        /// </summary>
        public Lazy<byte[]> Ratings;

        public string Name;
        public EnumProjection Projection;
        /// <summary>
        /// Pixel columns across MinX..MaxX; with Height, it fixes the expected raster length as
        /// Width * Height bytes (83,935,544 for the tiles listed here).
        /// </summary>
        public int Width;
        public int Height;
        public double MinY;
        public double MinX;
        public double MaxY;
        public double MaxX;
        /// <summary>
        /// Set for each tile but not consulted by the lookup in this class.
        /// </summary>
        public int Region;
        /// <summary>
        /// Relative path written with backslashes; Load converts these to the platform's separator.
        /// </summary>
        public string FileName;

        /// <summary>
        /// Empty until SetBasePath is called; Load combines it with FileName.
        /// </summary>
        private string _basePath = string.Empty;
        /// <summary>
        /// Passed with s1 to DecryptBytes; SetPs replaces both.
        /// </summary>
        private string p1 = "YOUR_RASTER_PASSWORD";
        private string s1 = "YOUR_RASTER_SALT";

        public RasterRegionRating()

        {
            // The Lazy uses the default thread-safe mode, so concurrent first reads of a tile
            // decrypt its file once.
            Ratings = new Lazy<byte[]>(Load);
        }

        /// <summary>
        /// Bounds are exclusive on all four sides, which keeps the indices in RiskRating inside the
        /// array. As a result, a point exactly on an edge belongs to no tile.
        /// </summary>
        public bool IsInBoundingBox(Point testPoint)
        {
            // For example, X = 1998778.06616186 (nzTest_0_6 MinX) fails here, so that point gets
            // no tile at all.
            return testPoint.X > MinX && testPoint.X < MaxX && testPoint.Y > MinY && testPoint.Y < MaxY;
        }

        /// <summary>
        /// Maps a point inside the box to a pixel by scaling its offset from MinX and MinY to the
        /// pixel counts. It relies on IsInBoundingBox having passed; otherwise the index can fall
        /// outside the array.
        /// </summary>
        public byte RiskRating(Point coords)
        {
            // find the index in the dataset based on the deltas in the X and Y axis

            var x = (int) ((coords.X - MinX) * Width / (MaxX - MinX));
            // Rows are stored top-down, so the row is flipped: row 0 is next to MaxY and row
            // Height-1 is next to MinY. For a point a quarter of the way up nzTest_0_6, (int)(0.25
            // * 10717) = 2679, so y = 10717 - 2679 - 1 = 8037. The strict bounds keep y within
            // 0..Height-1.
            var y = Height - (int) ((coords.Y - MinY) * Height / (MaxY - MinY)) - 1;

            // Row-major index. With x = 3916 (halfway across) and y = 8037 from the example above,
            // this gives 7832 * 8037 + 3916 = 62,949,700, which is below the 83,935,544-byte
            // raster length.
            return Ratings.Value[(Width * y) + x];
        }

        /// <summary>
        /// Has effect only if called before this tile's first Ratings access, because Load runs
        /// once and its result is kept.
        /// </summary>
        public void SetPs(string p, string s)
        {
            p1 = p;
            s1 = s;
        }

        /// <summary>
        /// Decrypts the tile file, then decompresses it with Snappy into a new array sized from the
        /// length header in the decrypted data.
        /// </summary>
        private byte[] Load()
        {
            // load and decrypt the region for use

            int realByteCount;
            // realByteCount receives the number of meaningful bytes in the decrypted buffer; only
            // that prefix is handed to the decompressor.
            var decryptBytes = RijndaelHelper.DecryptBytes(File.ReadAllBytes(Path.Combine(_basePath, FileName.Replace('\\', Path.DirectorySeparatorChar))), p1, s1,
                out realByteCount);

            // The uncompressed length is read from the Snappy header at the start of the decrypted
            // bytes; RiskRating expects it to be at least Width * Height.
            var bytes = new byte[SnappyCodec.GetUncompressedLength(decryptBytes)];
            SnappyCodec.Uncompress(decryptBytes, 0, realByteCount, bytes, 0);
            return bytes;
        }

        /// <summary>
        /// Called for every tile by the QuakeNzLatLongLookup static constructor, before any tile
        /// can load.
        /// </summary>
        internal void SetBasePath(string localBasePath)
        {
            _basePath = localBasePath;
        }
    }
}
