/*
 * Pairs a spatial reference id with the table name used for each resolution, and holds data only.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using NLog;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;
using Risk.Platform.DbAccess.Import;

namespace Risk.Platform.DbAccess.Accessors
{
    class GeoTableInfo
    {
        public int Srid;
        public Dictionary<EnumResolution, string> Tables;
    }
}
