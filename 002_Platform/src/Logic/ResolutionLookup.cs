using System;

namespace Risk.Platform.Logic
{
    /// <summary>
    /// How each resolution is held: its region column in the geography tables, and the id and type columns of the exposure table
    /// </summary>
    public static class ResolutionLookup
    {
        /// <summary>
        /// A resolution with no registered column falls back to its enum name in lower case.
        /// </summary>
        public static string ToDbColumnName(EnumResolution resolution)
        {
            return ColumnStore.ResolutionColumns.TryGetValue(resolution, out var column)
                ? column.Descriptor.DbColumnName
                : resolution.ToString().ToLower();
        }

        /// <summary>
        /// State is held by name in the state column. The others are held in "&lt;scale&gt;_id",
        /// e.g. Postcode in med_id.
        /// </summary>
        public static string ToUniScaleId(EnumResolution resolution)
        {
            return resolution == EnumResolution.State ? "state" : UniScale(resolution) + "_id";
        }

        /// <summary>
        /// The exposure column that says which resolution the id column holds; empty where the id column holds one resolution only
        /// </summary>
        public static string ToUniScaleType(EnumResolution resolution)
        {
            switch (resolution)
            {
                case EnumResolution.State:
                case EnumResolution.Address:
                    return string.Empty;
                default:
                    return UniScale(resolution) + "_type";
            }
        }

        /// <summary>
        /// int only where the registered column reads as int. Everything else is varchar(100),
        /// including resolutions with no registered column.
        /// </summary>
        public static string ToDbColumnSqlType(EnumResolution resolution)
        {
            return ColumnStore.ResolutionColumns.TryGetValue(resolution, out var column) && column.InputFormat.TargetType == typeof(int)
                ? "int NOT NULL"
                : "varchar(100) NOT NULL";
        }

        /// <summary>
        /// Ward, Territory and Region share the fine columns, so fine_type must tell them apart.
        /// Any resolution not listed throws ArgumentOutOfRangeException.
        /// </summary>
        private static string UniScale(EnumResolution resolution)
        {
            switch (resolution)
            {
                case EnumResolution.Address:
                    return "address";
                case EnumResolution.Postcode:
                    return "med";
                case EnumResolution.Cresta:
                    return "zone";
                case EnumResolution.IcaZone:
                    return "lrg";
                case EnumResolution.Catchment:
                    return "catchment";
                case EnumResolution.State:
                    return "state";
                case EnumResolution.Ward:
                case EnumResolution.Territory:
                case EnumResolution.Region:
                    return "fine";
                default:
                    throw new ArgumentOutOfRangeException(nameof(resolution));
            }
        }
    }
}
