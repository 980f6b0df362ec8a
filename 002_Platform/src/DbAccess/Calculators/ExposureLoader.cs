/*
 * Pages one country's exposure rows out of a SQL table by origin_file_line, in chunks of at most
 * ChunkSize rows. It also attaches each chunk's rows from the matching cover table. The base
 * enumerator first calls ReadExposures, which moves _currentRow to the last line read, and then
 * calls ReadCovers with the earlier value, so both queries span the same line range.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Risk.Platform.Data;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Calculators
{
    class ExposureLoader : IExposureLoader
    {
        protected readonly string _exposureTableName;

        public ExposureLoader(ConduitService conduit, int chunkSize, string exposureTable, CalculationParameters parameters) : base(conduit, parameters)
        {
            // AddCoverFromReader multiplies cover values by InputScale, so a value of 1.0 leaves
            // them as stored unless a caller sets the public property afterwards.
            InputScale = 1.0M;
            ChunkSize = chunkSize;
            _exposureTableName = exposureTable;
        }

        protected override void ReadCovers(int firstRow, ConduitBase conn, List<UniExposure> yr)
        {
            // Selects cover rows in the range (firstRow, _currentRow]. Ordering by cover_id and
            // then peril_id puts a cover's own row first, because its NULL peril_id sorts first
            // ascending. Its peril-specific rows follow, and AddCoverFromReader applies those to
            // the last cover added.
            var cmd1 = "Select * from " + TableNameConversions.ExposureToCoverTableName(_exposureTableName) +
                        " where origin_file_line > " + firstRow +
                        " and origin_file_line <= " + _currentRow + " order by origin_file_line, cover_id, peril_id ";

            using (var cmd = conn.GetCommand(cmd1))
            {
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {

                        var origin = Convert.ToInt32(reader["origin_file_line"]);
                        // SingleOrDefault throws if two exposures in a chunk share an
                        // origin_file_line. Cover rows whose exposure was filtered out by country
                        // find no match and are skipped.
                        var expo = yr.SingleOrDefault(e => e.OriginFileLine == origin);

                        if (expo != null)
                        {
                            AddCoverFromReader(reader, expo);
                        }
                    } // end while
                } // end use data reader
            } // End use command
        }

        protected override void ReadExposures(ConduitBase conn, List<UniExposure> yr)
        {
            var cmd1 =
                "SELECT top(" + ChunkSize + ") *" +
                " FROM " + _exposureTableName +
                " where country_code = @country_code and " +
                " origin_file_line > " + _currentRow +
                " order by origin_file_line";

            using (var cmd = conn.GetCommand(cmd1))
            {
                var countryParam = cmd.CreateParameter();
                countryParam.ParameterName = "@country_code";
                countryParam.Value = (object)_parameters.CountryCode ?? DBNull.Value;
                cmd.Parameters.Add(countryParam);

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // This must be set before CreateExposureFromReader runs, because that
                        // method copies _currentRow into OriginFileLine.
                        _currentRow = Convert.ToInt32(reader["origin_file_line"]);
                        var exp = CreateExposureFromReader(reader);

                        //Update with calculation parameters
                        IExposureLoader.ApplyCalculationParameters(_parameters, exp.Props);

                        yr.Add(exp);
                    }
                }
            }
        }
    }
}
