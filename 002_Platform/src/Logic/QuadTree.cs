/*
 * Maps a latitude/longitude point to a square cell in a grid of base squares, each of which can be
 * split again and again into four quarters. The constructor lays out a latDim by longDim grid of
 * leaf Quads whose centres are 2*baseSize apart, so baseSize is a half-width. Load descends from
 * the grid cell that holds a point, dividing quads until it reaches one of the requested size, and
 * tags that quad with an int or string id. Lookup walks the same path to the deepest quad
 * containing a point, and PostLoadTest checks that no tagged quad was later split.
 */
using System;
using System.Linq;

namespace Risk.Platform.Logic
{
    internal class QuadTree
    {
        /// <summary>
        /// Base cells indexed [latitude index, longitude index]; each one is the root of its own
        /// tree of quads.
        /// </summary>
        private readonly Quad[,] _baseGrid;

        private readonly double _minLat;
        private readonly double _minLong;
        private readonly double _baseSize;
        private readonly int _latDim;
        private readonly int _longDim;

        /// <summary>
        /// minLatCentroid and minLongCentroid are the centre of base cell [0,0]; cell [i,j] is
        /// centred at minLat + 2*baseSize*i and minLong + 2*baseSize*j.
        /// </summary>
        internal QuadTree(int latDim, int longDim, double minLatCentroid, double minLongCentroid, double baseSize)
        {
            _longDim = longDim;
            _latDim = latDim;
            _minLong = minLongCentroid;
            _baseSize = baseSize;
            _minLat = minLatCentroid;

            _baseGrid = new Quad[latDim, longDim];

            for (var i = 0; i < latDim; i++)
                for (var j = 0; j < longDim; j++)
                {
                    // A base id is "b", then the row, a dash, the column and a dash, for example
                    // "b3-7-"; Divide appends two digits per level to this prefix.
                    _baseGrid[i, j] = new Quad
                    {
                        Size = _baseSize,
                        Lat = i*2*_baseSize + _minLat,
                        Long = j*2*_baseSize + _minLong,
                        IsLeaf = true,
                        CellId = "b" + i + "-" + j + "-"
                    };
                }
        }

        /// <summary>
        /// Returns null for a point outside the grid, and otherwise the deepest quad covering it,
        /// which may be a base cell that was never divided.
        /// </summary>
        internal Quad Lookup(double latitude, double longitude)
        {
            int latInx = LatInx(latitude);
            int longInx = LongInx(longitude);

            if (latInx < 0 || latInx >= _latDim || longInx < 0 || longInx >= _longDim)
                return null; // external date is outside bass cell

            return _baseGrid[latInx, longInx].Lookup(latitude, longitude);
        }


        /// <summary>
        /// Uses the same rounding as LatInx, along longitude; a point west of the first cell's edge
        /// gives a negative index.
        /// </summary>
        private int LongInx(double longitude)
        {
            return (int) Math.Floor((longitude - _minLong + _baseSize)/(2*_baseSize));
        }

        /// <summary>
        /// Adding baseSize before dividing by the cell width 2*baseSize rounds to the nearest
        /// centre. With minLat 10 and baseSize 0.5, latitude 10.7 gives floor(1.2) = 1, the cell
        /// centred at 11, and 10.4 gives floor(0.9) = 0.
        /// </summary>
        private int LatInx(double latitude)
        {
            return (int) Math.Floor((latitude - _minLat + _baseSize)/(2*_baseSize));
        }

        /// <summary>
        /// Tags the quad of exactly the given size that contains the point with an int id, creating
        /// the quads between it and the base cell as needed.
        /// </summary>
        internal void Load(int cellIdId, double latitude, double longitude, double size)
        {
            if (size > _baseSize)
                throw new ArgumentOutOfRangeException("size", "size larger than tree base size");

            int latInx = LatInx(latitude);
            int longInx = LongInx(longitude);

            // Unlike Lookup, this does not range-check the indices, so a point outside the grid
            // raises IndexOutOfRangeException from the array.
            _baseGrid[latInx, longInx].Load(cellIdId, latitude, longitude, size);
        }

        /// <summary>
        /// Uses the same descent as the int overload, but overwrites the target quad's CellId
        /// string with cellId.
        /// </summary>
        internal void Load(string cellId, double latitude, double longitude, double size)
        {
            int latInx = LatInx(latitude);
            int longInx = LongInx(longitude);

            _baseGrid[latInx, longInx].Load(cellId, latitude, longitude, size);
        }

        /// <summary>
        /// True when no base tree holds a quad that was loaded and then divided by a later, smaller
        /// load passing through it.
        /// </summary>
        internal bool PostLoadTest()
        {
            return _baseGrid.Cast<Quad>().All(quad => quad.IsValid());
        }
    }

    /// <summary>
    /// Lat and Long are the centre of the square and Size is its half-width, so a quad spans Lat ±
    /// Size by Long ± Size. The four children exist only once IsLeaf is false.
    /// </summary>
    public class Quad
    {
        public string CellId;
        public int CellIdId;
        public bool IsLeaf;
        public bool WasLoaded;
        public double Size;
        public double Lat;
        public double Long;

        public Quad Ne;
        public Quad Nw;
        public Quad Se;
        public Quad Sw;
        public Data CellData;

        /// <summary>
        /// Replaces this leaf with four leaves of half the half-width, each centred that distance
        /// away in its direction. The first appended digit is 1 for east and 0 for west, and the
        /// second is 0 for north and 1 for south, so Ne gets "10" and Sw gets "01".
        /// </summary>
        public void Divide()
        {
            double size = Size/2;
            IsLeaf = false;
            Ne = new Quad
            {
                CellId = CellId + "10",
                IsLeaf = true,
                Size = size,
                Lat = Lat + size,
                Long = Long + size
            };

            Nw = new Quad
            {
                CellId = CellId + "00",
                IsLeaf = true,
                Size = size,
                Lat = Lat + size,
                Long = Long - size
            };

            Se = new Quad
            {
                CellId = CellId + "11",
                IsLeaf = true,
                Size = size,
                Lat = Lat - size,
                Long = Long + size
            };

            Sw = new Quad
            {
                CellId = CellId + "01",
                IsLeaf = true,
                Size = size,
                Lat = Lat - size,
                Long = Long - size
            };
        }

        /// <summary>
        /// A point exactly on a centre line goes to the south or west child, because those sides
        /// are tested with &lt;=; the three tests and the final Se fallback cover every point.
        /// </summary>
        public Quad Lookup(double latitude, double longitude)
        {
            if (IsLeaf) return this;

            if (latitude <= Lat && longitude <= Long)
                return Sw.Lookup(latitude, longitude);
            if (latitude > Lat && longitude > Long)
                return Ne.Lookup(latitude, longitude);
            if (latitude > Lat && longitude <= Long)
                return Nw.Lookup(latitude, longitude);

            return Se.Lookup(latitude, longitude);
        }

        public void Load(int cellIdId, double latitude, double longitude, double size)
        {
            // A size within 0.00001 of this quad's half-width stops the descent here without
            // dividing. The size must be the base size halved a whole number of times, because any
            // other value never matches and every level divides again.
            if (Math.Abs(size - Size) < .00001)
            {
                CellIdId = cellIdId;
                WasLoaded = true;
                return;
            }

            // Only leaves are divided, so children created by earlier loads are kept and shared by
            // later loads.
            if (IsLeaf)
                Divide();

            // The four conditions exclude each other and together cover every point, so exactly
            // one child is visited.
            if (latitude <= Lat && longitude <= Long)
                Sw.Load(cellIdId, latitude, longitude, size);
            if (latitude > Lat && longitude > Long)
                Ne.Load(cellIdId, latitude, longitude, size);
            if (latitude > Lat && longitude <= Long)
                Nw.Load(cellIdId, latitude, longitude, size);
            if (latitude <= Lat && longitude > Long)
                Se.Load(cellIdId, latitude, longitude, size);
        }

        public void Load(string cellId, double latitude, double longitude, double size)
        {
            if (Math.Abs(size - Size) < .00001)
            {
                CellId = cellId;
                WasLoaded = true;
                return;
            }

            if (IsLeaf)
                Divide();

            if (latitude <= Lat && longitude <= Long)
                Sw.Load(cellId, latitude, longitude, size);
            if (latitude > Lat && longitude > Long)
                Ne.Load(cellId, latitude, longitude, size);
            if (latitude > Lat && longitude <= Long)
                Nw.Load(cellId, latitude, longitude, size);
            if (latitude <= Lat && longitude > Long)
                Se.Load(cellId, latitude, longitude, size);
        }

        /// <summary>
        /// A loaded quad counts as valid only while it is still a leaf, and an unloaded internal
        /// quad is valid when all four of its subtrees are. For example, loading a cell and then a
        /// smaller cell inside it leaves a loaded non-leaf, which makes the result false.
        /// </summary>
        public bool IsValid()
        {
            if (WasLoaded && IsLeaf) return true;
            if (WasLoaded && !IsLeaf) return false;
            if (!WasLoaded && IsLeaf) return true;
            return Ne.IsValid() && Nw.IsValid() && Se.IsValid() && Sw.IsValid();
        }
    }

    public class Data
    {
    }
}
