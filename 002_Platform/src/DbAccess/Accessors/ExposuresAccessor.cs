/*
 * Validates imported exposure rows against per-country reference tables and moves the rows that
 * fail into an "unknown" set, which is then spread across the known locations.
 * FindInvalidLocations creates a scratch table of file line numbers, fills it with rows whose
 * latitude or longitude is missing or outside the country box, and then removes each line whose
 * resolution id matches a reference table, adjusting best_res along the way. The lines still left
 * are the invalid ones. Callers can copy them into an unknown aggregate table, delete them from
 * the exposure and cover tables, and later redistribute them by value share. The scratch table
 * must be dropped with DropInvalidRowsTable once the caller is done.
 */
using Risk.Platform.Base.Utilities.JSONSchemaUtilities;
using Risk.Platform.DbAccess.Calculators;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.DbAccess.Import;
using Risk.Platform.Logic;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace Risk.Platform.DbAccess.Accessors
{
    /// <summary>
    /// Every query is built by string concatenation, so table names and the values in the lookup
    /// lists are placed directly into the SQL text. Exposure rows are always matched to their cover
    /// rows through origin_file_line.
    /// </summary>
    public class ExposuresAccessor : AccessorBase
    {
        /// <summary>
        /// CommandTimeout is measured in seconds. Validation statements get the shorter limit, and
        /// the distribution and bulk insert or delete statements get the longer one.
        /// </summary>
        private const int LongNonQueryTimeout = 10000, DistributeUnknownsTimeout = 100000;
        /// <summary>
        /// Latitude and longitude boxes per country code, used by FindInvalidLatLong to build CASE
        /// bounds. Bottom and Top bound latitude, and Left and Right bound longitude.
        /// </summary>
        private readonly Dictionary<string, Rect> _countryBoxes = new Dictionary<string, Rect>
        {
            {"au", new Rect(new Point(latitude: -43.644444, longitude: 113.155), new Point(latitude: -9.2, longitude: 153.638824))},
            {"nz", new Rect(new Point(latitude: -52.618591, longitude: 165.883804), new Point(latitude: -29.20997, longitude: 179.0))},
            {"jp", new Rect(new Point(latitude: 20.425099999999999, longitude: 122.933647), new Point(latitude: 45.557709000000003, longitude: 153.98684700000001))}
        };

        /// <summary>
        /// Each entry lets a row of one country with &lt;ResScale&gt;_type = ResCode be checked by
        /// looking up &lt;ResScale&gt;_id in ValidationColumn of ValidationTable. Entries are
        /// applied only for countries in Countries.InstalledDb. FindInvalidResCodes applies them in
        /// the scale order address, fine, med, lrg, zone, not in list order.
        /// </summary>
        private readonly List<ValidationQueryInfo> _validationQueries = new List<ValidationQueryInfo>()
        {
            new ValidationQueryInfo(){ResScale = "address", ResCode = 1, ResToUse = EnumResolution.Address, CountryCode = "au", ValidationTable = "rf_address", ValidationColumn = "address_id"},
            new ValidationQueryInfo(){ResScale = "fine", ResCode = 12, ResToUse = EnumResolution.Shikuchoson, CountryCode = "jp", ValidationTable = "shiku_codes", ValidationColumn = "shiku"},
            new ValidationQueryInfo(){ResScale = "med", ResCode = 1, ResToUse = EnumResolution.Postcode, CountryCode = "au", ValidationTable = "rf_postcode_concordance", ValidationColumn = "postcode_delivery"},
            new ValidationQueryInfo(){ResScale = "zone", ResCode = 2, ResToUse = EnumResolution.Cresta, CountryCode = "au", ValidationTable = "cresta_description", ValidationColumn = "cresta"},
            new ValidationQueryInfo(){ResScale = "lrg", ResCode = 3, ResToUse = EnumResolution.IcaZone, CountryCode = "au", ValidationTable = "ica_zone_description", ValidationColumn = "ica_zone"},
            new ValidationQueryInfo(){ResScale = "address", ResCode = 2, ResToUse = EnumResolution.Address, CountryCode = "nz", ValidationTable = "rf_address", ValidationColumn = "address_id"},
            new ValidationQueryInfo(){ResScale = "med", ResCode = 1, ResToUse = EnumResolution.Postcode, CountryCode = "nz", ValidationTable = "postcodes", ValidationColumn = "postcode"},
            new ValidationQueryInfo(){ResScale = "zone", ResCode = 2, ResToUse = EnumResolution.Cresta, CountryCode = "nz", ValidationTable = "crestas", ValidationColumn = "cresta"},
        };

        public ExposuresAccessor(ConduitService conduitService) : base(conduitService)
        {
        }

        #region Validations

        /// <summary>
        /// Returns the name of a new scratch table holding the origin_file_line of every row that
        /// failed both the lat/long check and every applicable resolution check. The method also
        /// rewrites best_res on the exposure table as it goes. When importErrors is null, the
        /// checks still run but no per-line errors are recorded.
        /// </summary>
        internal string FindInvalidLocations(string exposureTableName, ImporterErrors importErrors)
        {
            // Creating the table fails if a table with this name already exists, so the table from
            // an earlier call on the same exposure table must be dropped first.
            string tempImportTable = "dbo.tempImport_" + exposureTableName;
            string sql = "create table " + tempImportTable + " (origin_file_line int NOT NULL )";
            DbConn.GetCommand(sql).ExecuteNonQuery();

            // This has to run before the lat/long step, because FindInvalidLatLong only resets
            // best_res on rows that this step has set to 7.
            UpdateInvalidAddressIds(exposureTableName);

            FindInvalidLatLong(exposureTableName, tempImportTable);

            if (importErrors != null)
            {
                // Collected before FindInvalidResCodes removes lines from the scratch table. At
                // this point any listed line with both coordinates present must have failed the
                // box test rather than being null.
                foreach (int lineNumber in GetLineNumbersOfNonNullLatLong(tempImportTable, exposureTableName))
                {
                    importErrors.AddError(lineNumber, ValidatorBase.EnumValidationCodes.LatLongOutOfBounds, "", "");
                }
            }

            // Lines still in the table after this call matched no reference table for any scale
            // their country uses.
            FindInvalidResCodes(exposureTableName, tempImportTable, importErrors);

            return tempImportTable;
        }

        /// <summary>
        /// Sets best_res to 7 on address-level rows whose address_id is absent from the country's
        /// reference address table. Only installed countries with an "address" validation entry are
        /// considered: au with code 1 and nz with code 2.
        /// </summary>
        private void UpdateInvalidAddressIds(string exposureTableName)
        {
            var addressValidationQueries = _validationQueries.Where(q => Countries.InstalledDb.Contains(q.CountryCode)).Where(v => v.ResScale == "address");

            foreach (ValidationQueryInfo query in addressValidationQueries)
            {
                // The collate clause is added only for the au address entry (ResCode 1). It lets
                // the exposure id be compared with the reference column when their collations
                // differ.
                string sql = $"update e set e.best_res = 7 from {exposureTableName} e " +
                             $" where e.{query.ResScale}_type = {query.ResCode} and e.country_code = '{query.CountryCode}' " +
                             $" and e.{query.ResScale}_id{((query.ResCode == 1 && query.ResScale == "address") ? " collate database_default " : string.Empty)} not in (select ";
                // For nz the reference address column is converted to varchar(50) so it can be
                // compared with the text address_id.
                if (query.CountryCode == "nz" && query.ResScale == "address")
                {
                    sql += "convert(varchar(50), " + query.ValidationColumn + " ) ";
                }
                else
                {
                    sql += query.ValidationColumn;
                }
                // The reference table lives in the country's model database and is addressed with
                // a multipart name.
                sql += $"  from  {DbConn.MakeMultipartIdentifier(Countries.ModelDb[query.CountryCode], query.ValidationTable)} ) ";
                DbCommand cmd = DbConn.GetCommand(sql);
                cmd.CommandTimeout = LongNonQueryTimeout;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes the scratch table returned by FindInvalidLocations. Callers need to do this
        /// after every validation pass.
        /// </summary>
        internal void DropInvalidRowsTable(string tempImportTable)
        {
            string sql = "Drop table " + tempImportTable;
            DbConn.GetCommand(sql).ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the scratch-table lines whose exposure row has both latitude and longitude set.
        /// In the scratch table right after the lat/long step, these are the rows that fell outside
        /// their country box.
        /// </summary>
        internal List<int> GetLineNumbersOfNonNullLatLong(string lineNumTableName, string exposureTableName)
        {
            string sql = "SELECT e.origin_file_line FROM " + lineNumTableName + " l join "
                       + exposureTableName + " e on l.origin_file_line = e.origin_file_line where latitude is not null and longitude is not null ";
            using (DbDataReader reader = DbConn.GetCommand(sql).ExecuteReader())
            {
                var lineNumbers = new List<int>();
                while (reader.Read())
                {
                    lineNumbers.Add(Convert.ToInt32(reader["origin_file_line"]));
                }
                return lineNumbers;
            }
        }

        /// <summary>
        /// Reads every origin_file_line in the table, in whatever order the database returns them.
        /// </summary>
        internal List<int> GetLineNumbers(string tableName)
        {
            string sql = "SELECT origin_file_line FROM " + tableName;
            using (DbDataReader reader = DbConn.GetCommand(sql).ExecuteReader())
            {
                var lineNumbers = new List<int>();
                while (reader.Read())
                {
                    lineNumbers.Add(Convert.ToInt32(reader["origin_file_line"]));
                }
                return lineNumbers;
            }
        }

        /// <summary>
        /// For each scratch line, returns its country and whether the named column is non-null on
        /// the exposure row. The column is passed as "&lt;scale&gt;_type", so UsedColumn shows
        /// whether the row claims that resolution scale at all.
        /// </summary>
        internal List<ErrorLineInfo> GetLineNumbers(string tableName, string exposureTable, string column)
        {
            string sql = "SELECT n.origin_file_line, country_code, " + column + " FROM " + tableName +
                " n join " + exposureTable + " e on e.origin_file_line = n.origin_file_line";
            using (DbDataReader reader = DbConn.GetCommand(sql).ExecuteReader())
            {
                var lineNumbers = new List<ErrorLineInfo>();
                while (reader.Read())
                {
                    // A null in the tested column gives UsedColumn = false. FindInvalidResCodes
                    // uses this to skip rows that never used that scale.
                    lineNumbers.Add(new ErrorLineInfo { LineNum = Convert.ToInt32(reader["origin_file_line"]),
                                                        CountryCode = Convert.ToString(reader["country_code"]),
                                                        UsedColumn = (reader[column] != DBNull.Value) });
                }
                return lineNumbers;
            }
        }

        /// <summary>
        /// Adds to the scratch table every row with a null coordinate or a coordinate outside its
        /// country box. Each bound is a CASE on country_code. For a country with no box the CASE
        /// yields NULL, NOT BETWEEN is then unknown, and such rows are added only when a coordinate
        /// is null.
        /// </summary>
        private void FindInvalidLatLong(string exposureTableName, string tempImportTable)
        {
            string sql = "insert into " + tempImportTable + " Select origin_file_line from " + exposureTableName +
                " where latitude is NULL or longitude is NULL or latitude not between case ";
            // The four Aggregate calls create one "when country_code = 'xx' then bound" clause per
            // box entry. Bottom and Top form the latitude range, and Left and Right form the
            // longitude range.
            sql += _countryBoxes.Aggregate(string.Empty, (current, countryBox) => current + $" when country_code = '{countryBox.Key}' then {countryBox.Value.Bottom}");
            sql += " end and case ";
            sql += _countryBoxes.Aggregate(string.Empty, (current, countryBox) => current + $" when country_code = '{countryBox.Key}' then {countryBox.Value.Top}");
            sql += " end or longitude not between case ";
            sql += _countryBoxes.Aggregate(string.Empty, (current, countryBox) => current + $" when country_code = '{countryBox.Key}' then {countryBox.Value.Left}");
            sql += " end and case ";
            sql += _countryBoxes.Aggregate(string.Empty, (current, countryBox) => current + $" when country_code = '{countryBox.Key}' then {countryBox.Value.Right}");
            sql += " end ";
            DbCommand cmd = DbConn.GetCommand(sql);
            cmd.CommandTimeout = LongNonQueryTimeout;
            cmd.ExecuteNonQuery();
            
            // Rows marked 7 by UpdateInvalidAddressIds that also failed the lat/long test get
            // best_res 1 for au and nz, or 12 for jp. Rows of other countries would get NULL from
            // the CASE.
            sql = $" update e set e.best_res = case when country_code = 'au' then 1 when country_code = 'nz' then 1"
                     + $" when country_code = 'jp' then 12 end from {exposureTableName} e join {tempImportTable} n on e.origin_file_line = n.origin_file_line where e.best_res = 7; ";
            DbCommand cmd2 = DbConn.GetCommand(sql);
            cmd2.CommandTimeout = LongNonQueryTimeout;
            cmd2.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs every installed country's validation entries, grouped by scale. Each entry resets
        /// best_res on that country's remaining scratch lines and then deletes the lines whose id
        /// validates. A line therefore ends with the ResToUse of the entry that validated it, or of
        /// the last entry tried for its country if none did.
        /// </summary>
        private void FindInvalidResCodes(string exposureTableName, string tempRowsTable, ImporterErrors importErrors)
        {
            // Example for an au row with no valid address but med_type 1 and a postcode present in
            // the concordance table. The address entry sets best_res to Address and keeps the
            // line, and fine has no au entry. The med entry sets best_res to Postcode and deletes
            // the line, so Postcode is kept.
            var queries = from scale in new List<string>() { "address", "fine", "med", "lrg", "zone" }
                          from info in _validationQueries.Where(q => Countries.InstalledDb.Contains(q.CountryCode)).Where(i => i.ResScale == scale)
                          select new { Sql = RemoveValidLinesSql(info, exposureTableName, tempRowsTable), info.ValidationColumn, CountryCode = info.CountryCode, info.ResScale};
            // Deferred LINQ: each command is created only when the foreach reaches it, and the
            // statements run one at a time in the scale order above.
            var sqlQueries = queries.Select(selObj => new { Cmd = DbConn.GetCommand(selObj.Sql), selObj.ValidationColumn, selObj.CountryCode, selObj.ResScale});
            foreach (var result in sqlQueries)
            {
                result.Cmd.CommandTimeout = LongNonQueryTimeout;
                result.Cmd.ExecuteNonQuery();
                if (importErrors != null)
                {
                    // Reads the lines still present after this entry's delete. A row that used
                    // several scales and failed each one can collect one error per scale.
                    foreach (ErrorLineInfo lineInfo in GetLineNumbers(tempRowsTable, exposureTableName, result.ResScale + "_type"))
                    {
                        // Only lines of the entry's own country that set this scale's _type are
                        // reported. Lines of other countries or other scales are left for their
                        // own entries.
                        if (lineInfo.UsedColumn && lineInfo.CountryCode == result.CountryCode)
                        {
                            importErrors.AddError(lineInfo.LineNum, ValidatorBase.EnumValidationCodes.UnknownResolutionCode, result.ValidationColumn, "");
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Builds a two-statement batch. The best_res update comes first, so lines validated by the
        /// delete keep this entry's ResToUse, while lines that stay are overwritten by later
        /// entries.
        /// </summary>
        private string RemoveValidLinesSql(ValidationQueryInfo info, string exposureTableName, string lineNumberTable)
        {
            // The update covers every remaining line of the country, not only rows whose _type
            // equals ResCode.
            string sql = $" update e set e.best_res = {(byte)info.ResToUse} from {exposureTableName} e join {lineNumberTable} n " +
                          $"on e.origin_file_line = n.origin_file_line where e.country_code =  '{info.CountryCode}'; ";
            // A line is removed when its _type equals ResCode and its _id joins to a value in the
            // reference column, using the same collation rule as UpdateInvalidAddressIds.
            return sql + $"delete from {lineNumberTable}  where origin_file_line in\r\n" +
                         $"                                ( SELECT a.origin_file_line\r\n" +
                         $"                                  FROM {exposureTableName} a\r\n" +
                         $"                                  join {lineNumberTable} b on a.origin_file_line = b.origin_file_line\r\n" +
                         $"                                  join {DbConn.MakeMultipartIdentifier(Countries.ModelDb[info.CountryCode], info.ValidationTable)} c on a.{info.ResScale}_id = c.{info.ValidationColumn}{((info.ResCode == 1 && info.ResScale == "address") ? " collate database_default " : string.Empty)}" +
                         $" where a.{info.ResScale}_type = {info.ResCode} and a.country_code = '{info.CountryCode}' ) ";
        }

        #endregion

        #region Distribution
        /// <summary>
        /// Copies the invalid rows into the unknown aggregate table, then copies their cover rows
        /// into the matching unknown cover table. Both statements rely on the target tables' column
        /// order, since no column list is given. Coordinates, address, fine level and best_res are
        /// cleared and modelled is set to 0, leaving the coarser resolution data for
        /// redistribution.
        /// </summary>
        public void UniversalInsertAggregateUnknownRows(string exposureTableName, string unknownTableName, string invalidResRowsTable)
        {
            // The select list must follow the unknown table's column layout exactly: loc_id first,
            // origin_file_line last.
            string sql = $"INSERT INTO {unknownTableName} SELECT  \r\n" +
              $"               a.loc_id\r\n" +
              $"              ,null latitude\r\n" +
              $"              ,null longitude\r\n" +
              $"              ,null address_type\r\n" +
              $"              ,null address_id\r\n" +
              $"              ,null best_res\r\n" +
              $"              ,a.country_code\r\n" +
              $"              ,a.state\r\n" +
              $"              ,a.zone_type\r\n" +
              $"              ,a.zone_id\r\n" +
              $"              ,a.catchment_type\r\n" +
              $"              ,a.catchment_id\r\n" +
              $"              ,a.lrg_type\r\n" +
              $"              ,a.lrg_id\r\n" +
              $"              ,a.med_type\r\n" +
              $"              ,a.med_id\r\n" +
              $"              ,null fine_type\r\n" +
              $"              ,null fine_id\r\n" +
              $"              ,a.lob_id\r\n" +
              $"              ,a.props\r\n" +
              $"              ,0 modelled\r\n" +
              $"              ,a.origin_file_line\r\n" +
              $"                from {exposureTableName} a join {invalidResRowsTable} b on a.origin_file_line = b.origin_file_line ";
            using (DbCommand cmd = DbConn.GetCommand(sql))
            {
                try
                {
                    cmd.CommandTimeout = DistributeUnknownsTimeout;
                    cmd.ExecuteNonQuery();
                }
                catch (DbException e)
                {
                    AccessorBase.Logger.Error(e, "Problem inserting to unknown aggregate table");
                    throw;
                }
            }

            // Cover table names are derived from the exposure table names, so both unknown tables
            // must have been created under that naming scheme.
            string exposureCoverTableName = TableNameConversions.ExposureToCoverTableName(exposureTableName);
            string unknownCoverTableName = TableNameConversions.ExposureToCoverTableName(unknownTableName);
            string sql2 = $"INSERT INTO {unknownCoverTableName} SELECT  \r\n" +
                            $"                            loc_id,\r\n\t                        cover_id,\r\n\t                        peril_id,\r\n\t                        value,\r\n\t                        currency,\r\n\t                        deductible,\r\n\t                        limit,\r\n\t                        scale_id ,\r\n\t                        a.origin_file_line\r\n                " +
                            $"from {exposureCoverTableName} a join {invalidResRowsTable} b on a.origin_file_line = b.origin_file_line ";
            using (DbCommand cmd2 = DbConn.GetCommand(sql2))
            {
                try
                {
                    cmd2.CommandTimeout = DistributeUnknownsTimeout;
                    cmd2.ExecuteNonQuery();
                }
                catch (DbException e)
                {
                    AccessorBase.Logger.Error(e, "Problem inserting to unknown aggregate table");
                    throw;
                }
            }

        }

        /// <summary>
        /// Removes the invalid lines from the exposure table and from its cover table. A database
        /// failure is logged and rethrown, leaving whatever the earlier statements already deleted.
        /// </summary>
        public void UniversalDeleteInvalidResolutionRows(string exposureTableName, string invalidRowsTable)
        {
            string sql = $"Delete from {exposureTableName} where origin_file_line in ( select origin_file_line from {invalidRowsTable} ); ";
            sql += $"Delete from {TableNameConversions.ExposureToCoverTableName(exposureTableName)} where origin_file_line in ( select origin_file_line from {invalidRowsTable} ) ";
            using (DbCommand cmd = DbConn.GetCommand(sql))
            {
                try
                {
                    cmd.CommandTimeout = DistributeUnknownsTimeout;
                    cmd.ExecuteNonQuery();
                }
                catch (DbException e)
                {
                    AccessorBase.Logger.Error(e, "Problem deleting from unknown aggregate table");
                    throw;
                }
            }


            string exposureCoverTableName = TableNameConversions.ExposureToCoverTableName(exposureTableName);
            string sql2 = $"Delete from {exposureCoverTableName} where origin_file_line in ( select origin_file_line from {invalidRowsTable} ) ";
            using (DbCommand cmd2 = DbConn.GetCommand(sql2))
            {
                try
                {
                    cmd2.CommandTimeout = DistributeUnknownsTimeout;
                    cmd2.ExecuteNonQuery();
                }
                catch (DbException e)
                {
                    AccessorBase.Logger.Error(e, "Problem deleting from unknown aggregate table");
                    throw;
                }
            }
        }

        /// <summary>
        /// For each installed country and each peril modelled there, gives the peril a one-bit mask
        /// and lets that peril's calculator set the modelled flag within the given transaction.
        /// </summary>
        public static void UniversalUpdateInScope(ConduitBase dbConn, DbTransaction trans, string exposureTableName)
        {
            foreach (var countryCode in Countries.InstalledDb)
            {
                foreach (EnumPeril peril in PerilHelper.GetPerilsForCountry(countryCode))
                {
                    // The mask is 2 raised to the peril's index. For example, index 3 gives 8. The
                    // index must be between 0 and 7 for the mask to fit in a byte.
                    byte mask = (byte)Math.Pow(2, PerilHelper.GetPerilAccountedIndex(peril, countryCode));
                    SetModelledFlag(dbConn, trans, countryCode, peril, exposureTableName, mask);
                }
            }
        }

        /// <summary>
        /// Sends the peril to the calculator for the country. Flood, bushfire, hail and cyclone
        /// have a calculator only for au, and quake for au and nz. Any other country for those
        /// perils, and volcano or any unlisted peril, throws ArgumentOutOfRangeException.
        /// </summary>
        private static void SetModelledFlag(ConduitBase dbConn, DbTransaction trans, string countryCode, EnumPeril peril, string exposureTableName, byte mask)
        {
            switch (peril)
            {
                case EnumPeril.RiverineFlood:
                {
                    if (countryCode == "au")
                    {
                        FloodAusCalculator.SetModelled(dbConn, trans, exposureTableName, mask);
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException(nameof(countryCode), countryCode, null);
                    }
                }
                    break;
                case EnumPeril.Bushfire:
                {
                    if (countryCode == "au")
                    {
                        FireAus3Calculator.SetModelled(dbConn, trans, exposureTableName, mask);
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException(nameof(countryCode), countryCode, null);
                    }
                }
                    break;
                case EnumPeril.Hail:
                {
                    if (countryCode == "au")
                    {
                        HailAusCalculator.SetModelled(dbConn, trans, exposureTableName, mask);
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException(nameof(countryCode), countryCode, null);
                    }

                }
                    break;
                // Quake is the only peril shown with more than one country.
                case EnumPeril.Quake:
                {
                    switch (countryCode)
                    {
                        case "nz":
                            QuakeNzCalculator.SetModelled(dbConn, trans, exposureTableName, mask);
                            break;
                        case "au":
                            QuakeAusCalculator.SetModelled(dbConn, trans, exposureTableName, mask);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(countryCode), countryCode, null);
                    }

                }
                    break;
                case EnumPeril.Cyclone:
                {
                    if (countryCode == "au")
                    {
                        CyclAusCalculator.SetModelled(dbConn, trans, exposureTableName, mask);
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException(nameof(countryCode), countryCode, null);
                    }
                }
                    break;
                // Volcano is listed but is rejected the same way as the default case.
                case EnumPeril.Volcano:
                    throw new ArgumentOutOfRangeException(nameof(peril), peril, null);
                default:
                    throw new ArgumentOutOfRangeException(nameof(peril), peril, null);
            }
        }

        /// <summary>
        /// Spreads each unknown row over the known location groups of the same lob and country, in
        /// proportion to their share of insured value. It writes the results into newExposureTable
        /// and its cover table. It then revalidates the new rows, deletes the ones that fail,
        /// records one summary error in masterImportErrors, and drops its scratch tables.
        /// </summary>
        public void UniversalDistributeUnknownPostcodes(string exposureTableName, string unknownAggregateTableName, string newExposureTable, ImporterErrors masterImportErrors)
        {
            string tempPostcodeFractionTable = exposureTableName + "_distro";
            string exposureCoverTableName = TableNameConversions.ExposureToCoverTableName(exposureTableName);
            // frac_tsi is the value of a (lob, med, zone, country) group for one cover and
            // currency, divided by the total for that lob, cover, currency and country. Example:
            // cover totals of 600 at one postcode and 400 at another give 0.6 and 0.4. origin_mult
            // numbers each location group from 1, shared by all its covers, and groups with a zero
            // total are left out.
            string sql = "select origin_mult, ft.lob_id, med_type, med_id, zone_type, zone_id, ft.cover_id, ft.currency, ft.country_code, value/total frac_tsi into " + tempPostcodeFractionTable + " from\r\n" +
                         "                    (\r\n                    " +
                         "select dense_rank() over (order by lob_id, med_type, med_id, zone_type, zone_id, country_code) origin_mult, med_type, med_id, zone_type, zone_id, lob_id, cover_id, currency, country_code, sum(value) value\r\n                    " +
                         "from " + exposureTableName + " e join " + exposureCoverTableName + " c on e.origin_file_line = c.origin_file_line\r\n                    " +
                         "group by med_type, med_id, zone_type, zone_id, lob_id, cover_id, currency, country_code\r\n                    ) ft\r\n                    " +
                         "join\r\n                    " +
                         "(select lob_id, cover_id, currency, country_code, sum(value) total\r\n                    " +
                         "from " + exposureTableName + " e join " + exposureCoverTableName + " c on e.origin_file_line = c.origin_file_line\r\n                    " +
                         "group by lob_id, cover_id, currency, country_code\r\n                    " +
                         ") tt on ft.lob_id = tt.lob_id and ft.cover_id = tt.cover_id and ft.currency = tt.currency and ft.country_code = tt.country_code " +
                         "where total > 0 ";
            using (DbCommand cmd = DbConn.GetCommand(sql))
            {
                cmd.CommandTimeout = DistributeUnknownsTimeout;
                cmd.ExecuteNonQuery();
            }

            // The unknown row count N is used as the stride that gives every generated row its own
            // origin_file_line.
            string sql0 = "select count(*) from " + unknownAggregateTableName;
            int unknownRowsCount = 0;
            using (DbCommand cmd0 = DbConn.GetCommand(sql0))
            {
                cmd0.CommandTimeout = DistributeUnknownsTimeout;
                unknownRowsCount = Convert.ToInt32(cmd0.ExecuteScalar());
            }

            // Creates one row per pair of a location group and an unknown row with the same lob
            // and country. origin_file_line is (origin_mult - 1) * N + row_ord. For example, with
            // N = 3, group 2 and unknown row 3 this gives 6, so values never collide because
            // row_ord runs from 1 to N. best_res takes med_type, falling back to zone_type.
            string sqlInsert = " insert into " + newExposureTable + " select  b.loc_id,\r\n                    null latitude,\r\n                    null longitude,\r\n                    null address_type,\r\n                    null address_id,\r\n                   case when a.med_type is not null then a.med_type when a.zone_type is not null then a.zone_type end best_res,\r\n                   a.country_code,\r\n                   b.state,\r\n                   a.zone_type,\r\n                   a.zone_id,\r\n                   b.catchment_type,\r\n                   b.catchment_id,\r\n                   b.lrg_type,\r\n                   b.lrg_id,\r\n                   a.med_type,\r\n                   a.med_id,\r\n                   null fine_type,\r\n                   null fine_id,\r\n                   a.lob_id,\r\n                   b.props,\r\n                   0 modelled,\r\n                   (a.origin_mult - 1) * " + unknownRowsCount + " + row_ord origin_file_line  from (select max(med_type) med_type, max(med_id) med_id, max(zone_type) zone_type, max(zone_id) zone_id, max(country_code) country_code, max(lob_id) lob_id, origin_mult\r\n                            from  ";
            sqlInsert += tempPostcodeFractionTable + " group by origin_mult) a ";
            sqlInsert += " join (select row_number() over (order by origin_file_line) row_ord, lob_id, loc_id, state, catchment_type, catchment_id, lrg_type, lrg_id, props, country_code from " + unknownAggregateTableName + ") b on a.lob_id = b.lob_id and a.country_code = b.country_code";
            using (DbCommand cmdInsert = DbConn.GetCommand(sqlInsert))
            {
                cmdInsert.CommandTimeout = DistributeUnknownsTimeout;
                cmdInsert.ExecuteNonQuery();
            }
            string unknownCoverTableName = TableNameConversions.ExposureToCoverTableName(unknownAggregateTableName);
            string newCoverTableName = TableNameConversions.ExposureToCoverTableName(newExposureTable);

            // Scales each unknown cover's value, deductible and limit by the group's frac_tsi for
            // that cover and currency. dense_rank over origin_file_line gives all cover rows of
            // one unknown location the same ordinal, matching row_number in the exposure insert
            // when each unknown location has cover rows.
            string sqlCoverInsert = " insert into " + newCoverTableName + " select  b.loc_id,\r\n                   a.cover_id,\r\n                   b.peril_id,\r\n                   a.frac_tsi*b.value value,\r\n                   a.currency,\r\n                   a.frac_tsi*b.deductible deductible,\r\n                   a.frac_tsi*b.limit limit,\r\n                   null scale_id,\r\n" +
                                   "                    (a.origin_mult - 1) * " + unknownRowsCount + " + row_ord origin_file_line " +
                                   " from " + tempPostcodeFractionTable + " a  join (select dense_rank() over (order by c.origin_file_line) row_ord, c.loc_id, cover_id, peril_id, value, deductible, limit, currency, lob_id, country_code from " + unknownCoverTableName + " c join " + unknownAggregateTableName + " e on c.origin_file_line = e.origin_file_line) b on a.cover_id = b.cover_id and a.currency = b.currency and a.lob_id = b.lob_id and a.country_code = b.country_code";
            using (DbCommand cmdInsert2 = DbConn.GetCommand(sqlCoverInsert))
            {
                cmdInsert2.CommandTimeout = DistributeUnknownsTimeout;
                cmdInsert2.ExecuteNonQuery();
            }

            // The generated rows have null coordinates, so all of them enter the scratch table and
            // only the resolution checks decide. No per-line errors are recorded, since the line
            // numbers are generated rather than taken from a file.
            string invalidRowsTable = FindInvalidLocations(newExposureTable, null);

            if (GetRowCount(invalidRowsTable) > 0)
            {
                UniversalDeleteInvalidResolutionRows(newExposureTable, invalidRowsTable);
                // Line -1 marks a single summary error for the whole redistribution rather than
                // one error per row.
                masterImportErrors.AddError(-1, ValidatorBase.EnumValidationCodes.InvalidPostcodesInUnknown, "", "");
            }

            DropInvalidRowsTable(invalidRowsTable);

            // The fraction table is removed through the table creator rather than by a direct
            // drop.
            Creator.Get(DbConn).DeleteUnknownTable(tempPostcodeFractionTable);
        }

        /// <summary>
        /// Counts rows with a plain count(*) query.
        /// </summary>
        public int GetRowCount(string tableName)
        {
            string sql = "SELECT count(*) FROM " + tableName;
            object val;
            using (DbCommand cmd = DbConn.GetCommand(sql))
            {
                cmd.CommandTimeout = LongNonQueryTimeout;
                val = cmd.ExecuteScalar();
            }

            // A null scalar is treated as zero rows.
            return val == null ? 0 : Convert.ToInt32(val);
        }

        #endregion
    }

    /// <summary>
    /// One scratch-table line as read by GetLineNumbers with a column: its file line, its country,
    /// and whether the tested _type column was set.
    /// </summary>
    internal class ErrorLineInfo
    {
        public int LineNum;
        public string CountryCode;
        /// <summary>
        /// True when the tested &lt;scale&gt;_type column was non-null on the exposure row.
        /// </summary>
        public bool UsedColumn;
    }

    /// <summary>
    /// One reference check: which column pair to test, which type code it applies to, and where
    /// valid ids are listed.
    /// </summary>
    internal class ValidationQueryInfo
    {
        /// <summary>
        /// Column prefix: the check reads &lt;ResScale&gt;_type and &lt;ResScale&gt;_id on the
        /// exposure table.
        /// </summary>
        public string ResScale;
        /// <summary>
        /// Cast to byte and written to best_res on lines still unresolved when this check runs.
        /// </summary>
        public EnumResolution ResToUse;
        /// <summary>
        /// The value &lt;ResScale&gt;_type must equal for this check to validate a row.
        /// </summary>
        public int ResCode;
        public string CountryCode;
        /// <summary>
        /// Table name within the country's model database, from Countries.ModelDb.
        /// </summary>
        public string ValidationTable;
        public string ValidationColumn;
    }
}
