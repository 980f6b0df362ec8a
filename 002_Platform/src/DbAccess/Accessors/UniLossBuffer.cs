/*
 * Buffers loss rows in memory and serves them back through the DbDataReader interface, so anything
 * that consumes a reader can stream one flush's rows. Add turns each CoverLosses into a
 * twelve-value row, Read moves a shared cursor over the rows, and the getters read from the row
 * under that cursor. Clear empties the rows and rewinds the cursor; it must run before refilling,
 * because once Read has run past the end, rows added later are never reached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using Risk.Platform.Data;
using Risk.Platform.DbAccess.Calculators.Host;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Accessors
{
    /// <summary>
    /// One worker's losses waiting to be flushed, read back as rows in the column order of the loss table
    /// </summary>
    public class UniLossBuffer : DbDataReader
    {
        /// <summary>
        /// Positions here are the row indices written by Add and the ordinals typed by
        /// GetFieldType, so all three must change together; GetOrdinal matches names exactly, case
        /// included.
        /// </summary>
        private static readonly string[] Columns =
        {
            "origin_id", "loc_id", "event_id", "currency", "groundup", "gross", "year_num", "sample_id",
            "building_gross", "contents_gross", "bi_gross", "motor_gross"
        };

        /// <summary>
        /// Array order fixes the ordinals: Building goes to 8 (building_gross), Contents to 9,
        /// BusinessInterruption to 10 and Motor to 11.
        /// </summary>
        private static readonly EnumCover[] GrossCovers = { EnumCover.Building, EnumCover.Contents, EnumCover.BusinessInterruption, EnumCover.Motor };

        private readonly List<object[]> _rows = new List<object[]>();
        /// <summary>
        /// -1 is the position before the first row, so that the first pre-incrementing Read lands
        /// on row 0.
        /// </summary>
        private int _position = -1;

        public int Length => _rows.Count;

        public void Add(int originId, string locId, CoverLosses coverLosses, int sampleId)
        {
            var row = new object[Columns.Length];
            row[0] = originId;
            row[1] = locId;
            row[2] = coverLosses.EventId;
            // Add throws unless HostProps holds an ExposureProperty.
            row[3] = ((ExposureProperty)coverLosses.HostProps).Currency;
            row[4] = (float)coverLosses.AggregateLossCover.Groundup;
            row[5] = (float)coverLosses.AggregateLossCover.Gross;
            row[6] = coverLosses.YearNum;
            // In an unchecked context a sampleId above 32767 wraps, for example 32768 becomes
            // -32768.
            row[7] = (short)sampleId;
            for (var i = 0; i < GrossCovers.Length; i++)
            {
                // A null Losses map or a missing cover stores DBNull, not zero; a loss with only
                // Building and Contents leaves bi_gross and motor_gross null.
                row[8 + i] = coverLosses.Losses != null && coverLosses.Losses.TryGetValue(GrossCovers[i], out var loss)
                    ? (object)(float)loss.Gross
                    : DBNull.Value;
            }
            _rows.Add(row);
        }

        public void Clear()
        {
            _rows.Clear();
            _position = -1;
        }

        public override bool Read()
        {
            // With 3 rows, Read returns true at positions 0, 1 and 2, then false at 3, and each
            // further call keeps counting up.
            return ++_position < _rows.Count;
        }

        /// <summary>
        /// Before the first Read or after the last one the position is outside the list, so the
        /// lookup throws.
        /// </summary>
        public override object GetValue(int ordinal) => _rows[_position][ordinal];

        public override int GetOrdinal(string name)
        {
            var ordinal = Array.IndexOf(Columns, name);
            if (ordinal < 0) throw new IndexOutOfRangeException(name);
            return ordinal;
        }

        public override string GetName(int ordinal) => Columns[ordinal];
        public override int FieldCount => Columns.Length;
        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override bool HasRows => _rows.Count > 0;
        public override bool IsClosed => false;
        public override int RecordsAffected => -1;
        public override int Depth => 0;
        public override bool NextResult() => false;
        /// <summary>
        /// Reference comparison is enough because Add stores only the DBNull.Value singleton for
        /// missing values.
        /// </summary>
        public override bool IsDBNull(int ordinal) => GetValue(ordinal) == DBNull.Value;
        /// <summary>
        /// Reports string for 1 and 3, short for 7, float for 4, 5 and 8 to 11, and int for 0, 2
        /// and 6.
        /// </summary>
        public override Type GetFieldType(int ordinal) => ordinal == 1 || ordinal == 3 ? typeof(string) : ordinal == 7 ? typeof(short) : ordinal >= 4 && ordinal != 6 ? typeof(float) : typeof(int);
        public override string GetDataTypeName(int ordinal) => GetFieldType(ordinal).Name;

        public override int GetValues(object[] values)
        {
            // An array shorter than twelve receives only the leading columns, and the count says
            // how many were copied.
            var count = Math.Min(values.Length, Columns.Length);
            Array.Copy(_rows[_position], values, count);
            return count;
        }

        /// <summary>
        /// These getters convert rather than cast, so GetDouble widens a stored float; on a DBNull
        /// column most of them throw, while GetString gives an empty string.
        /// </summary>
        public override bool GetBoolean(int ordinal) => Convert.ToBoolean(GetValue(ordinal));
        public override byte GetByte(int ordinal) => Convert.ToByte(GetValue(ordinal));
        public override char GetChar(int ordinal) => Convert.ToChar(GetValue(ordinal));
        public override DateTime GetDateTime(int ordinal) => Convert.ToDateTime(GetValue(ordinal));
        public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(GetValue(ordinal));
        public override double GetDouble(int ordinal) => Convert.ToDouble(GetValue(ordinal));
        public override float GetFloat(int ordinal) => Convert.ToSingle(GetValue(ordinal));
        public override Guid GetGuid(int ordinal) => (Guid)GetValue(ordinal);
        public override short GetInt16(int ordinal) => Convert.ToInt16(GetValue(ordinal));
        public override int GetInt32(int ordinal) => Convert.ToInt32(GetValue(ordinal));
        public override long GetInt64(int ordinal) => Convert.ToInt64(GetValue(ordinal));
        public override string GetString(int ordinal) => Convert.ToString(GetValue(ordinal));
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => throw new NotSupportedException();
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => throw new NotSupportedException();
        /// <summary>
        /// DbEnumerator advances by calling Read, so enumerating moves the same cursor and leaves
        /// the buffer exhausted.
        /// </summary>
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);
    }
}
