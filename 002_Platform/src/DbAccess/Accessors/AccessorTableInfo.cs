/*
 * Reads the row count and reserved size of one dbo table from the SQL Server catalog views into an
 * AvailableTableInfo that also carries the given resolution and name. Any failure is logged and
 * shows as a Size of -1.
 */
using System;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Accessors
{
	/// <summary>
	/// Size and row count of result tables, for the calculators as well as the desktop application
	/// </summary>
	public partial class Accessor : AccessorBase
	{
		protected const int InfoCreationTimeOut = 20;

		private static string SqlText(string value)
		{
			return value?.Replace("'", "''");
		}

		public static AvailableTableInfo LossTableSummaryInfo(EnumResolution enumResolution, string name,
													   ConduitBase dbConn)
		{
			var sumInfo = new AvailableTableInfo
			{
				Resolution = enumResolution,
				Name = name
			};
			// Counting rows only for index 0 or 1 keeps nonclustered indexes from counting the
			// same rows again. Pages are 8 KB, hence the times 8.
			var sql = @"SELECT  SUM(CASE WHEN p.index_id IN (0, 1) THEN p.rows END) rows, sum(reserved_page_count) * 8 res_size
                    FROM sys.partitions AS p
                    INNER JOIN sys.tables AS t
                    ON p.[object_id] = t.[object_id]
                  INNER JOIN sys.schemas AS s
                  ON t.[schema_id] = s.[schema_id]
                  join sys.dm_db_partition_stats ps
                  on p.partition_id = ps.partition_id --rows of the heap or clustered index, pages of every index
                  WHERE t.name = N'" + SqlText(name) + @"' AND s.name = N'dbo'";
			try
			{
				using (var command = dbConn.GetCommand(sql))
				{
					command.CommandTimeout = InfoCreationTimeOut;
					using (var reader = command.ExecuteReader())
					{
						// An unknown table still yields one row, but with nulls, so the
						// conversions below throw and the catch reports it.
						reader.Read();
						sumInfo.NumRows = Convert.ToInt64(reader["rows"]);
						var sizeKb = Convert.ToInt64(reader["res_size"]);
						// Kilobytes to gigabytes: 2,097,152 KB gives 2.0.
						sumInfo.Size = sizeKb/1024.0/1024.0;
					}
				}
			}
			catch (Exception e)
			{
				Logger.Error(e, "Error finding Info for loss result tables.");
				sumInfo.Size = -1;
			}
			return sumInfo;
		}
	}
}
