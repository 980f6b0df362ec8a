using System.Collections.Generic;

namespace Risk.Platform.DbAccess.Calculators {
    /// <summary>
    /// Hail hazard of an event located by latitude and longitude
    /// </summary>
    internal struct HailHazardLatLon {
        public int EventId;
        public float MaxSize;
        public float Area;
        public byte OrientationId;
        public float Lon;
        public float Lat;
        public float LtoW;
        /// <summary>
        /// Month, Day and Hour are bytes, which is enough for calendar and clock values.
        /// </summary>
        public byte Month;
        public byte Day;
        public byte Hour;
    }

    /// <summary>
    /// Hail hazard of an event within a region
    /// </summary>
    internal struct HailHazardRegion {
        /// <summary>
        /// Region-based counterpart of HailHazardLatLon, where Region replaces the position and
        /// orientation fields and Coverage is added.
        /// </summary>
        public int Region;
        public int EventId;
        public float MaxSize;
        public float Area;
        public byte Month;
        public byte Day;
        public byte Hour;
        public IList<float> Coverage;
    }
}
