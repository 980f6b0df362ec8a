/*
 * Reads exposures from a file in chunks of up to ChunkSize rows and pairs each exposure row with
 * the next row of coverages_rf.csv in the same directory, one cover per exposure. ReadExposures is
 * synchronized on the instance, so concurrent callers cannot interleave reads of the two files.
 */
using System.IO;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Data;
using System.Collections.Generic;
using System;
using System.Runtime.CompilerServices;
using System.Linq;

namespace Risk.Platform.DbAccess.Calculators
{
	public class ExposureFileLoader : IExposureLoader
	{
		private FileReaderConduit _coverConn;

		public ExposureFileLoader(ConduitService conduit, int chunkSize, CalculationParameters parameters) : base(conduit, parameters)
		{
			InputScale = 1.0m;
			ChunkSize = chunkSize;
		}

		protected override void ReadCovers(int firstRow, ConduitBase conn_, List<UniExposure> yr) { }

		/// <summary>
		/// Skips every consecutive cover row that shares the first row's origin_file_line.
		/// </summary>
		protected void ReadCovers(ConduitBase conn_, UniExposure expo)
		{
			var conn = (FileReaderConduit)conn_;
			if (conn.EndOfStream) return;
			int lineNumber = Convert.ToInt32(conn.PeekLine()["origin_file_line"]);
			while (!conn.EndOfStream 
				&& Convert.ToInt32(conn.PeekLine()["origin_file_line"]) == lineNumber)
				conn.ReadLine();
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		protected override void ReadExposures(ConduitBase conn, List<UniExposure> yr)
		{
			var lineCt = 0; // yr could have gaps so can't go on count of yr.
			var expConn = (FileReaderConduit)conn;
			// Created on the first call and kept in the field for later calls.
			var coverConn = _coverConn ??= new FileReaderConduit(Path.Combine(Path.GetDirectoryName(conn.ConnectionString), "coverages_rf.csv"));
			while (!expConn.EndOfStream && lineCt < ChunkSize)
			{
				var row = expConn.ReadLine();
				_currentRow++;
				if (row.Read())
				{
					var exposure = CreateExposureFromReader(row);
					ApplyCalculationParameters(_parameters, exposure.Props);
					// An exposure is added only if its OriginFileLine is above the count added so
					// far in this chunk, but a cover row is read for it either way.
					if (exposure.OriginFileLine > lineCt)
					{
						yr.Add(exposure);
						lineCt++;
					}
					// read CoverCond -- only one cover per exposure in this mode
					var coverRow = coverConn.ReadLine();
					var id = Convert.ToInt32(coverRow["origin_file_line"]);
					// The cover goes to the exposure whose OriginFileLine equals the running row
					// counter; if there is none, the cover row is dropped.
					var yrExposure = yr.SingleOrDefault(e => e.OriginFileLine == _currentRow);
					if (yrExposure == null) continue;
					AddCoverFromReader(coverRow, yrExposure);
				}
			}
			coverConn.Close();
		}
	}
}
