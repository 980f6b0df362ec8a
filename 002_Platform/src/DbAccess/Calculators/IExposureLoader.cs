/*
 * Turns an exposure table into a lazy sequence of chunks, each a list of UniExposure with covers
 * and financial terms filled in. For each chunk, the enumerator asks the subclass's ReadExposures
 * for the rows after _currentRow, then its ReadCovers for the same line range. ReadCovers feeds
 * each cover row through AddCoverFromReader, and the enumerator then spreads deductible and limit
 * overrides over each exposure's covers. The shown loaders apply per-peril property overrides
 * through ApplyCalculationParameters as rows are read. Both paths use ConvertColumn to choose
 * between a column value, a configured default and an override value, and the first empty chunk
 * ends enumeration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NLog;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;
using Risk.Platform.Data;
using Risk.Platform.DbAccess.Import;
using Newtonsoft.Json;

namespace Risk.Platform.DbAccess.Calculators
{
    public abstract class IExposureLoader : IEnumerable<List<UniExposure>>

    {
        protected readonly ConduitService _conduit;
        protected readonly CalculationParameters _parameters;

        protected static readonly Logger Logger = LogManager.GetLogger("IExposureLoader");

        /// <summary>
        /// Holds the highest origin_file_line read so far and is never reset here, so enumerating
        /// the same instance a second time resumes after the last line read instead of starting
        /// over.
        /// </summary>
        protected int _currentRow = 0;
        public int ChunkSize { get; protected set; }

        /// <summary>
        /// Multiplies every cover value as it is read; deductibles and limits are not scaled.
        /// </summary>
        public decimal InputScale { get; set; }


        protected IExposureLoader(ConduitService conduit, CalculationParameters parameters)
        {
            _conduit = conduit;
            _parameters = parameters;
        }

        public virtual IEnumerator<List<UniExposure>> GetEnumerator()
        {
            ConduitBase conn = _conduit.GetConduit();
            List<UniExposure> yr;

            do
            {
                yr = new List<UniExposure>();

                try
                {
                    //reset connections if not using flat file loading.
                    if (_conduit.DbBrand != EnumDbBrand.FlatFileReader)
                    {
                        // A new connection is fetched for each chunk because the finally block
                        // closes the connection after every chunk. For FlatFileReader, the
                        // connection obtained before the loop is reused instead.
                        conn = _conduit.GetConduit();
                    }

                    // Captured before ReadExposures moves _currentRow, so ReadCovers receives the
                    // chunk's lower bound and reads lines in (preexistingRow, _currentRow].
                    var preexistingRow = _currentRow;
                    //Get Base Exposures
                    ReadExposures(conn, yr);
                    // Get Covers
                    ReadCovers(preexistingRow, conn, yr);

                    //Update with params:
                    foreach (var exp in yr)
                    {
                        // Runs after covers are loaded, because the overrides are apportioned by
                        // each cover's share of the summed cover value.
                        ApplyDeductibleLimitOverrides(_parameters, exp);
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    if (conn != null) conn.Close();
                }
                // An empty chunk is not yielded and also stops the loop, so a chunk shorter than
                // ChunkSize is followed by one more query that returns nothing.
                if (yr.Any())
                {
                    yield return yr;
                }
            } while (yr.Any());

        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        protected abstract void ReadExposures(ConduitBase conn, List<UniExposure> yr );

        /// <summary>
        /// OriginFileLine comes from _currentRow rather than from the row, so callers must set
        /// _currentRow first. Nullable columns map DBNull to null. best_res, loc_id, lob_id,
        /// country_code and props are always read, and props is parsed from JSON into
        /// LocationProperties. Covers starts empty for AddCoverFromReader to fill.
        /// </summary>
        protected UniExposure CreateExposureFromReader(IDataReader reader)
        {
            return new UniExposure()
            {
                OriginFileLine = _currentRow,
                BestRes = (EnumResolution)Convert.ToByte(reader["best_res"]),
                LocId = Convert.ToString(reader["loc_id"]),
                LobId = (EnumLineOfBusiness)Convert.ToByte(reader["lob_id"]),
                Latitude = reader["latitude"].Equals(DBNull.Value) ? (double?)null : Convert.ToDouble(reader["latitude"]),
                Longitude = reader["longitude"].Equals(DBNull.Value) ? (double?)null : Convert.ToDouble(reader["longitude"]),
                CountryCode = Convert.ToString(reader["country_code"]),
                State = !reader["state"].Equals(DBNull.Value) ? Convert.ToString(reader["state"]) : null,
                AddressType = !reader["address_type"].Equals(DBNull.Value) ? Convert.ToByte(reader["address_type"]) : (byte?)null,
                AddressId = !reader["address_id"].Equals(DBNull.Value) ? Convert.ToString(reader["address_id"]) : null,
                CatchmentType = !reader["catchment_type"].Equals(DBNull.Value) ? Convert.ToByte(reader["catchment_type"]) : (byte?)null,
                CatchmentId = !reader["catchment_id"].Equals(DBNull.Value) ? Convert.ToInt32(reader["catchment_id"]) : (int?)null,
                FineType = !reader["fine_type"].Equals(DBNull.Value) ? (EnumResolution?) (Convert.ToByte(reader["fine_type"])) : null,
                FineId =  !reader["fine_id"].Equals(DBNull.Value) ? Convert.ToInt32(reader["fine_id"]) : (int?)null,
                MedType = !reader["med_type"].Equals(DBNull.Value) ? (EnumResolution?)(Convert.ToByte(reader["med_type"])) : null,
                MedId = !reader["med_id"].Equals(DBNull.Value) ? Convert.ToInt32(reader["med_id"]) : (int?)null,
                LrgType =  !reader["lrg_type"].Equals(DBNull.Value) ? (EnumResolution?)(Convert.ToByte(reader["lrg_type"])) : null,
                LrgId = !reader["lrg_id"].Equals(DBNull.Value) ? Convert.ToInt32(reader["lrg_id"]) : (int?)null,
                ZoneType = !reader["zone_type"].Equals(DBNull.Value) ? (EnumResolution?)(Convert.ToByte(reader["zone_type"])) : null,
                ZoneId = !reader["zone_id"].Equals(DBNull.Value) ? Convert.ToInt32(reader["zone_id"]) : (int?)null,
                Covers =  new List<UniCover>(),
                Props = JsonConvert.DeserializeObject<LocationProperties>(Convert.ToString(reader["props"]))
            };
        }

        protected abstract void ReadCovers(int firstRow,  ConduitBase conn, List<UniExposure> yr);

        /// <summary>
        /// The shape of each cover-table row decides its effect. With no peril_id, cover_id is
        /// checked against EnumCover, which adds a new cover, and then against
        /// EnumDeductibleLimitType, which sets exposure-wide terms on Finance; any other cover_id
        /// is ignored. A row with a peril_id changes the most recently added cover, so it depends
        /// on the ordering in ReadCovers.
        /// </summary>
        protected void AddCoverFromReader(IDataReader reader, UniExposure expo)
        {
            if (expo.Finance == null)
            {
                expo.Finance = new FinancialProperties();
            }

            if (reader["peril_id"].Equals(DBNull.Value))
            {
                var cover_id = Convert.ToByte(reader["cover_id"]);
                // Cast<byte>() requires the enum to have byte as its underlying type. If a
                // cover_id is defined in both enums, EnumCover takes precedence.
                if (Enum.GetValues(typeof(EnumCover)).Cast<byte>().Contains(cover_id))
                {
                    // Normal cover
                    var cvr = new UniCover()
                    {
                        CoverId = (EnumCover)cover_id,
                        Value = Convert.ToDecimal(reader["value"]) * InputScale,
                        Deductible = reader["deductible"].Equals(DBNull.Value) ? (decimal?)null : Convert.ToDecimal(reader["deductible"]),
                        ScaleId = !reader["scale_id"].Equals(DBNull.Value) ? Convert.ToByte(reader["scale_id"]) : (byte)1,
                        Limit = reader["limit"].Equals(DBNull.Value) ? (decimal?)null : Convert.ToDecimal(reader["limit"]),
                        Currency = Convert.ToString(reader["currency"])
                    };
                    expo.Covers.Add(cvr);
                }
                else 
                    if(Enum.GetValues(typeof(EnumDeductibleLimitType)).Cast<byte>().Contains(cover_id))
                    {
                        // Normal deductible or limit
                        if (!reader["deductible"].Equals(DBNull.Value))
                        {
                            // The row's cover_id becomes the type of whichever term the row
                            // carries, so a row holding both a deductible and a limit gives both
                            // the same type.
                            expo.Finance.DeductibleType = (EnumDeductibleLimitType) cover_id;
                            expo.Finance.Deductible = Convert.ToDecimal(reader["deductible"]);
                            }
                        if (!reader["limit"].Equals(DBNull.Value))
                        {
                            expo.Finance.LimitType = (EnumDeductibleLimitType)cover_id;
                            expo.Finance.Limit = Convert.ToDecimal(reader["limit"]);
                        }
                    }
            }
            else
            {
                // Deductible/limit which relates to peril
                if (Convert.ToByte(reader["peril_id"]) != (int)_parameters.CalculationType)
                {
                    // not relevant
                    return;
                }

                // Add deductible/limit
                if (!reader["deductible"].Equals(DBNull.Value) && _parameters.OverrideDeductible != EnumParameterOverride.Force)
                {
                    expo.Covers[expo.Covers.Count - 1].Deductible = Convert.ToDecimal(reader["deductible"]);
                }

                if (!reader["limit"].Equals(DBNull.Value) && _parameters.OverrideLimit != EnumParameterOverride.Force)
                {
                    expo.Covers[expo.Covers.Count - 1].Limit = Convert.ToDecimal(reader["limit"]);
                }
            }


        }

        /// <summary>
        /// Shares the parameter deductible and limit among the covers in proportion to value. For
        /// example, DeductibleOverride 1000 with cover values 600 and 400 gives 600 and 400. Under
        /// DefaultOnly only null terms take their share, and under Force every cover does. A total
        /// value of zero or less leaves all covers untouched, which also avoids dividing by zero.
        /// </summary>
        private static void ApplyDeductibleLimitOverrides(CalculationParameters parameters, UniExposure exp)
        {
            var BuildingValue = exp.Covers.Sum(c => c.Value);
            if (BuildingValue <= 0) return;

            foreach (var cvr in exp.Covers)
            {
                var defReturned = false;
               cvr.Deductible = ConvertColumn(cvr.Deductible, "deductible", parameters.OverrideDeductible, parameters.DeductibleOverride * cvr.Value / BuildingValue, out defReturned);
                // Under None, a null term makes ConvertColumn fetch a column default; the flag
                // discards that default so the term stays null.
                if(defReturned) cvr.Deductible = null;

                defReturned = false;
                cvr.Limit = ConvertColumn(cvr.Limit, "limit", parameters.OverrideLimit, parameters.LimitOverride * cvr.Value / BuildingValue, out defReturned);
                if (defReturned) cvr.Limit = null;

            }
        }

        /// <summary>
        /// Fills or forces peril-specific location properties for the current CalculationType.
        /// Hail, Bushfire and Volcano change nothing, and any other peril throws
        /// ArgumentOutOfRangeException. ReadExposures calls this for each exposure before covers
        /// are read.
        /// </summary>
        protected static void ApplyCalculationParameters(CalculationParameters parameters, LocationProperties props)
        {
            var missingColumns = false;
            switch (parameters.CalculationType)
            {

                case EnumPeril.RiverineFlood:
                    props.FloorHeight = ConvertColumn(props.FloorHeight, "floor_height", parameters.OverrideFloorHeight, parameters.FloorHeightOverride, out missingColumns);
                    props.BuildingTypeId = ConvertColumn(props.BuildingTypeId, "building_type_id", parameters.OverrideBuildingType, parameters.BuildingTypeOverride);
                    // When floor_height was absent under None and the building type is 3, the
                    // column default is replaced by 1.0.
                    if (props.BuildingTypeId == 3 && missingColumns) props.FloorHeight = 1.0M;
                    break;

                case EnumPeril.Quake:
                    props.StructureType = ConvertColumn(props.StructureType, "structure_type", parameters.OverrideStructureType, parameters.StructureTypeOverride);
                    props.PrePostRatio = ConvertColumn(props.PrePostRatio, "pre_post_ratio", parameters.OverridePrePostRatio, parameters.PrePostRatioOverride, out missingColumns);
                    props.YearBuilt = ConvertColumn(props.YearBuilt, "year_built", parameters.OverrideYearBuilt, parameters.YearBuiltOverride);

                    break;

                case EnumPeril.Cyclone:
                    
                    props.PrePostRatio = ConvertColumn(props.PrePostRatio, "pre_post_ratio", parameters.OverridePrePostRatio, parameters.PrePostRatioOverride);
                    props.YearBuilt = ConvertColumn(props.YearBuilt, "year_built", parameters.OverrideYearBuilt, parameters.YearBuiltOverride);
                    props.Highrise = ConvertColumn(props.Highrise, "high_rise", parameters.OverrideHighRise, parameters.HighRiseOverride);
                
                    break;

                case EnumPeril.Hail:
                case EnumPeril.Bushfire:
                case EnumPeril.Volcano:
                    //Noop
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Overload for callers that do not need to know whether a column default was used.
        /// </summary>
        private static T ConvertColumn<T>(T? dtr, string columnKey, EnumParameterOverride overrideBehaviour, T overrideValue)
            where T: struct
        {
            bool val;
            return ConvertColumn(dtr, columnKey, overrideBehaviour, overrideValue, out val);
        }

        /// <summary>
        /// Applies the logic to choose between a parameter and column during loading.
        /// This method may return a default if no default is supplied.
        /// </summary>
        /// <param name="defaultWasReturned"> This flag is set to notify the caller that no column value was supplied and a default was applied. </param>
        private static T ConvertColumn<T>(T? dtr,  string columnKey, EnumParameterOverride overrideBehaviour, T overrideValue, out bool defaultWasReturned)
            where T : struct
        {
            defaultWasReturned = false;

            // Example with override 2: if the column is null, None returns the ColumnStore default
            // and sets the flag, while DefaultOnly and Force return 2. If the column is 5, None
            // and DefaultOnly return 5, and Force still returns 2.
            switch (overrideBehaviour)
            {
                case EnumParameterOverride.None:
                    //If the column does not have a value and no override has been set, return the default
                      if (!dtr.HasValue) defaultWasReturned = true;
                    return dtr ?? GetDefault<T>(columnKey);

                case EnumParameterOverride.DefaultOnly:
                    //If the column also does not have a value, return the given default
                    return dtr ?? overrideValue;

                case EnumParameterOverride.Force:
                    return overrideValue;

                default:
                    throw new ArgumentOutOfRangeException(nameof(overrideBehaviour));
            }
        }

        /// <summary>
        /// Finds columnKey in ColumnStore.OtherColumns and returns the default field that matches
        /// T. Single throws unless exactly one column has that ColumnId. Any type other than bool,
        /// decimal?, decimal, string or int ends in ArgumentException.
        /// </summary>
        private static T GetDefault<T>(string columnKey)
        {
            if (typeof(T) == typeof(bool))
            {
                return (T)Convert.ChangeType(ColumnStore.OtherColumns.Single(oc => oc.ColumnId == columnKey).InputFormat.DefaultBool, typeof(T));
            }

            if (typeof(T) == typeof(decimal?))
            {
                return (T)Convert.ChangeType(ColumnStore.OtherColumns.Single(oc => oc.ColumnId == columnKey).InputFormat.DefaultDecimalOrNull, typeof(T));
            }

            if (typeof(T) == typeof(decimal))
            {
                return (T)Convert.ChangeType(ColumnStore.OtherColumns.Single(oc => oc.ColumnId == columnKey).InputFormat.DefaultDecimal, typeof(T));
            }

            if (typeof(T) == typeof(string))
            {
                return (T)Convert.ChangeType(ColumnStore.OtherColumns.Single(oc => oc.ColumnId == columnKey).InputFormat.DefaultString, typeof(T));
            }

            if (typeof(T) == typeof(int))
            {
                return (T)Convert.ChangeType(ColumnStore.OtherColumns.Single(oc => oc.ColumnId == columnKey).InputFormat.DefaultInt, typeof(T));
            }

            throw new ArgumentException("Unknown type");
        }
    }
}
