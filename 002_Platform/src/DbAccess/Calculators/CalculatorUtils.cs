/*
 * Extension and factory helpers that prepare in-memory tables and lists for loss data, including
 * one that reflects any type's public fields into a DataTable named after that type.
 */
using System.Reflection;
using Risk.Platform.DbAccess.Accessors;
using Risk.Platform.DbAccess.Connections;
using System.Collections.Generic;
using System.Data;

namespace Risk.Platform.DbAccess.Calculators
{
    using Risk.Platform.Logic;

    using Host;


    internal static class CalculatorUtils
    {
        /// <summary>
        /// Only public instance fields are used, so properties produce no columns. Each field
        /// becomes a column of the field's own type, and each item becomes a row with its values in
        /// the same field order. An empty list gives a table that has columns but no rows.
        /// </summary>
        public static DataTable ToDataTable<T>(this List<T> items)
        {
            var tb = new DataTable(typeof(T).Name);

            FieldInfo[] fields = typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance);

            foreach (FieldInfo field in fields)
            {
                tb.Columns.Add(field.Name, field.FieldType);
            }

            foreach (T item in items)
            {
                var values = new object[fields.Length];

                for (int i = 0; i < fields.Length; i++)
                {
                    values[i] = fields[i].GetValue(item);
                }

                tb.Rows.Add(values);
            }

            return tb;
        }

        public static DataTable CreateLossDataTable()
        {
            // Seven-column schema for per-location losses; cover_id is a byte and the groundup and
            // gross amounts are single-precision floats.
            return new DataTable("UniLoss")
            {
                Columns =
                               {
                                   { "origin_id", typeof (int) },
                                   { "loc_id", typeof (string) },
                                   { "event_id", typeof (int) },
                                   { "cover_id", typeof (byte) },
                                   { "currency", typeof (string) },
                                   { "groundup", typeof (float) },
                                   { "gross", typeof (float) }
                               }
            };
        }

        public static List<LocationLosses> CreateLossDataList()
        {
            return new List<LocationLosses>();
        }
    }
}
