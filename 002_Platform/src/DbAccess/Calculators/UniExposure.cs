/*
 * Plain data for one exposure, filled by the loaders and read by the damage calculators.
 */
using System.Collections.Generic;
using Risk.Platform.Data;
using Risk.Platform.DbAccess.Calculators.ML;
using Risk.Platform.DbAccess.Import;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Calculators
{
    /// <summary>
    /// One exposure (location) as the loaders read it: where it is, its covers and its properties
    /// </summary>
    public class UniExposure
    {
        public int OriginFileLine;
        public EnumResolution BestRes;
        /// <summary>
        /// LocId and LobId enter the damage models' random draw parameters, together with the
        /// cover, the event and the seed.
        /// </summary>
        public string LocId;
        public EnumLineOfBusiness LobId;
        public double? Latitude;
        public double? Longitude;
        public string CountryCode;
        public string State;
        public byte? AddressType;
        public string AddressId;
        public byte? CatchmentType;
        public int? CatchmentId;
        public EnumResolution? FineType;
        public int? FineId;
        public EnumResolution? MedType;
        public int? MedId;
        public EnumResolution? LrgType;
        public int? LrgId;
        public EnumResolution? ZoneType;
        public int? ZoneId;
        /// <summary>
        /// Each cover is damaged on its own and carries its own deductible and limit.
        /// </summary>
        public List<UniCover> Covers;
        public LocationProperties Props;
        public FinancialProperties Finance;
        /// <summary>
        /// The ML tree predicates evaluate these features through MLFeatureSet.Eval.
        /// </summary>
        public MLFeatureSet Features;
    }
}
