/*
 * Exposes a DataRow through the IRowStore string indexer, so values are read and written by column
 * name.
 */
using Risk.Platform.Logic;
using System.Data;

namespace Risk.Platform.DbAccess.Import
{
    public class StructureRow : IRowStore
    {
        public DataRow Row;
        public object this[string index]
        {
            get { return Row[index]; }
            set { Row[index] = value; }
        }
    }
}
