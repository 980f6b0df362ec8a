using System;

namespace Risk.Platform.DbAccess.Connections
{
    /// <summary>
    /// Where a conduit connects to: its brand and connection string (a file path for the flat-file brands).
    /// Each call to GetConduit gives a new conduit, so parallel workers each hold their own.
    /// </summary>
    public class ConduitService
    {
        public ConduitService(EnumDbBrand dbBrand, string connectionString)
        {
            DbBrand = dbBrand;
            ConnectionString = connectionString;
        }

        public EnumDbBrand DbBrand { get; }

        public string ConnectionString { get; }

        /// <summary>
        /// Each call returns a new conduit, which the caller owns and must close; nothing here is
        /// shared between callers. A brand with no conduit throws NotSupportedException.
        /// </summary>
        public ConduitBase GetConduit()
        {
            switch (DbBrand)
            {
                case EnumDbBrand.SqlServer:
                    return new SqlServerConduit(ConnectionString);
                case EnumDbBrand.Sqlite:
                    return new SqliteServerConduit(ConnectionString);
                case EnumDbBrand.FlatFileReader:
                    return new FileReaderConduit(ConnectionString);
                case EnumDbBrand.FlatFileWriter:
                    return new FileWriterConduit(ConnectionString);
                default:
                    throw new NotSupportedException("No conduit for " + DbBrand);
            }
        }
    }
}
