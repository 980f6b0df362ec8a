/*
 * Performs the same chunked, country-filtered exposure read as ExposureLoader, but uses SQLite's
 * LIMIT clause instead of TOP. Cover loading and the paging state on _currentRow are inherited
 * unchanged.
 */
using System.Collections.Generic;
using System.Dynamic;
using Risk.Platform.Data;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Calculators
{
    class ExposureSqliteLoader : ExposureLoader
    {

        public ExposureSqliteLoader(ConduitService conduit, int chunkSize, string exposureTable, CalculationParameters parameters) : base(conduit, chunkSize, exposureTable, parameters)
        {
        }

        protected override void ReadExposures(ConduitBase conn, List<UniExposure> yr)
        {
            // In SQLite, LIMIT follows ORDER BY, so each chunk is the next ChunkSize lines after
            // _currentRow in line order.
            var cmd1 =
                "SELECT *" +
                " FROM " + _exposureTableName +
                " WHERE country_code = @country_code AND " +
                " origin_file_line > " + _currentRow +
                " ORDER BY origin_file_line"+
                " LIMIT "+ChunkSize;

            using (var cmd = conn.GetCommand(cmd1))
            {
                var countryParam = cmd.CreateParameter();
                countryParam.ParameterName = "@country_code";
                // A null CountryCode is bound as DBNull.Value, which is the ADO.NET form of SQL
                // NULL.
                countryParam.Value = (object)_parameters.CountryCode ?? System.DBNull.Value;
                cmd.Parameters.Add(countryParam);

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Advancing _currentRow on each row leaves it at the chunk's highest line.
                        // That value is the lower bound of the next query and the upper bound for
                        // ReadCovers.
                        _currentRow = System.Convert.ToInt32(reader["origin_file_line"]);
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
