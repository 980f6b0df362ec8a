/*
 * A data-contract record of building attributes for a location, serialised field by field. Every
 * field is nullable, so an absent value stays null instead of reading as zero or false.
 */
using System.Runtime.Serialization;

namespace Risk.Platform.DbAccess.Import
{
    [DataContract]
    public class LocationProperties
    {
        [DataMember]
        public decimal? FloorHeight;

        [DataMember]
        public int? BuildingTypeId;

        [DataMember]
        public decimal? PrePostRatio;

        [DataMember]
        public bool? Highrise;

        [DataMember]
        public int? StructureType;

        [DataMember]
        public int? YearBuilt;

        [DataMember]
        public decimal? NumRisks;

        /// <summary>
        /// The three rise weights and the six construction weights form two separate groups of
        /// decimals; nothing here ties their values together.
        /// </summary>
        [DataMember]
        public decimal? LowRiseWeight;

        [DataMember]
        public decimal? MidRiseWeight;

        [DataMember]
        public decimal? HighRiseWeight;

        [DataMember]
        public decimal? WoodConstructionWeight;

        [DataMember]
        public decimal? RcConstructionWeight;

        [DataMember]
        public decimal? SteelConstructionWeight;

        [DataMember]
        public decimal? SrcConstructionWeight;

        [DataMember]
        public decimal? CbConstructionWeight;

        [DataMember]
        public decimal? OtherConstructionWeight;
    }
}
