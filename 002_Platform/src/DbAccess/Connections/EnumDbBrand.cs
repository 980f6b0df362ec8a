using System;

namespace Risk.Platform.DbAccess.Connections {
    /// <summary>
    /// Enum of all the possible output DB types the Conetext.Connection object can be configured for.
    /// </summary>
    [Serializable]
    public enum EnumDbBrand
    {
        /// <summary>
        /// Microsoft's RDMBS, supported only on windows at present, but which
        /// will soon have a Linux version available for use with CapAve
        /// </summary>
        SqlServer,

        /// <summary>
        /// UniversityTools RDBMS product which is always allowed to exist even if not
        /// selected as the main database.
        /// </summary>
        Sqlite,

        /// <summary>
        /// RDBMS supported on Linux, which we may need to do in the future in order to
        /// avoid Microsoft licensing issues.
        /// </summary>
        Postgresql,
        /// <summary>
        /// Members have no explicit values, so a new brand must go at the end to keep the
        /// serialized numbers of existing brands.
        /// </summary>
        MySql,
        FlatFileReader,
        FlatFileWriter
    }
}
