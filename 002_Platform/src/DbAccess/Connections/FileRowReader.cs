/*
 * Pairs the header names with one line's split values and serves them through IDataReader, with
 * every field typed as string. The typed getters convert that string with Convert and the
 * invariant culture, so "1.5" reads as 1.5 in any locale. An empty or missing field reads as
 * DBNull, which GetString and the Convert-based getters reject with InvalidCastException instead
 * of returning a default.
 */
using System;
using System.Data;
using System.Globalization;

namespace Risk.Platform.DbAccess.Connections
{
    /// <summary>
    /// One data line of a FileReaderConduit as a reader: Read() is true once, and the fields can be read
    /// before and after it. Names ignore case; an empty field reads as DBNull; an unknown name throws
    /// IndexOutOfRangeException.
    /// </summary>
    internal class FileRowReader : IDataReader
    {
        /// <summary>
        /// The conduit passes the same header array to each row it returns, and FieldCount follows
        /// it rather than the values.
        /// </summary>
        private readonly string[] _names;
        /// <summary>
        /// Lines are not checked against the header, so this array may be shorter or longer than
        /// _names; values past the header's length are never reached.
        /// </summary>
        private readonly string[] _values;
        /// <summary>
        /// Only the first Read sets this and returns true; the value getters do not look at it.
        /// </summary>
        private bool _read;

        public FileRowReader(string[] names, string[] values)
        {
            _names = names;
            _values = values;
        }

        public object this[string name] => GetValue(GetOrdinal(name));
        public object this[int i] => GetValue(i);
        public int FieldCount => _names.Length;
        public int Depth => 0;
        public bool IsClosed => false;
        /// <summary>
        /// Reports -1, the value a reader gives when no rows were changed.
        /// </summary>
        public int RecordsAffected => -1;

        public bool Read()
        {
            if (_read) return false;
            _read = true;
            return true;
        }

        public bool NextResult() => false;
        public void Close() { }
        public void Dispose() { }
        public DataTable GetSchemaTable() => null;

        public int GetOrdinal(string name)
        {
            // The requested name is trimmed before the case-insensitive comparison, so " Amount "
            // finds a header "amount"; with duplicate header names the first one wins, and a null
            // name throws NullReferenceException.
            var i = Array.FindIndex(_names, n => string.Equals(n, name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (i < 0)
            {
                throw new IndexOutOfRangeException("No column " + name);
            }
            return i;
        }

        public object GetValue(int i)
        {
            // For a header a,b,c and the line "1,2", column 2 (c) is past the values and reads as
            // DBNull, just as an empty field does.
            return i < _values.Length && _values[i].Length > 0 ? _values[i] : DBNull.Value;
        }

        public int GetValues(object[] values)
        {
            // Fills at most as many slots as both lengths allow and returns that count; a
            // five-slot array on three columns gets three.
            var n = Math.Min(values.Length, FieldCount);
            for (var i = 0; i < n; i++)
            {
                values[i] = GetValue(i);
            }
            return n;
        }

        public string GetName(int i) => _names[i];
        public bool IsDBNull(int i) => GetValue(i) == DBNull.Value;
        public Type GetFieldType(int i) => typeof(string);
        public string GetDataTypeName(int i) => "string";
        public string GetString(int i) => (string)GetValue(i);
        public bool GetBoolean(int i) => Convert.ToBoolean(GetValue(i), CultureInfo.InvariantCulture);
        public byte GetByte(int i) => Convert.ToByte(GetValue(i), CultureInfo.InvariantCulture);
        public char GetChar(int i) => Convert.ToChar(GetValue(i), CultureInfo.InvariantCulture);
        public DateTime GetDateTime(int i) => Convert.ToDateTime(GetValue(i), CultureInfo.InvariantCulture);
        public decimal GetDecimal(int i) => Convert.ToDecimal(GetValue(i), CultureInfo.InvariantCulture);
        public double GetDouble(int i) => Convert.ToDouble(GetValue(i), CultureInfo.InvariantCulture);
        public float GetFloat(int i) => Convert.ToSingle(GetValue(i), CultureInfo.InvariantCulture);
        /// <summary>
        /// Casting DBNull to string throws, so an empty field fails here before Guid.Parse runs.
        /// </summary>
        public Guid GetGuid(int i) => Guid.Parse((string)GetValue(i));
        public short GetInt16(int i) => Convert.ToInt16(GetValue(i), CultureInfo.InvariantCulture);
        public int GetInt32(int i) => Convert.ToInt32(GetValue(i), CultureInfo.InvariantCulture);
        public long GetInt64(int i) => Convert.ToInt64(GetValue(i), CultureInfo.InvariantCulture);
        /// <summary>
        /// These streaming and nested-reader accessors are not supported on text rows.
        /// </summary>
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) => throw new NotSupportedException();
        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) => throw new NotSupportedException();
        public IDataReader GetData(int i) => throw new NotSupportedException();
    }
}
