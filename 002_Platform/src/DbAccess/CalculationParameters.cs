/*
 * Builds and carries the settings for one loss calculation. CalculationParametersFactory picks the
 * parameter class for a peril and passes an optional DefaultSettings into its constructor. The
 * base constructor copies the shared defaults, and the Quake and Flood subclasses then add their
 * own peril-specific ones. Most settings carry [DataMember] so they take part in DataContract
 * serialization, while a few run-time values do not. Clone produces a separate parameter object
 * with matching property values, and the volcano class overrides it to keep its extra properties.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess
{
    public static class CalculationParametersFactory
    {
        /// <summary>
        /// Bushfire, Hail and Cyclone share the base class, while RiverineFlood, Quake and Volcano
        /// each get their own subclass. A null defaults argument is passed straight through, so
        /// each constructor falls back to its hard-coded values.
        /// </summary>
        public static CalculationParameters GetCalculationParameters(EnumPeril perilType, DefaultSettings defaults = null)
        {
            switch (perilType)
            {
                case EnumPeril.Bushfire:
                case EnumPeril.Hail:
                case EnumPeril.Cyclone:
                    return new CalculationParameters(defaults);
                case EnumPeril.RiverineFlood:
                    return new FloodCalculationParameters(defaults);
                case EnumPeril.Quake:
                    return new QuakeCalculationParameters(defaults);
                case EnumPeril.Volcano:
                    return new VolcanoCalculationParameters(defaults);
                default:
                    // Any peril not listed above has no parameter class and is rejected here.
                    throw new ArgumentOutOfRangeException("perilType");
            }
        }
    }
    /// <summary>
    /// Acts as a temporary interface between VM settings and CalculationParameter settings to ease code transition
    /// </summary>
    public class DefaultSettings
    {
        public bool DefaultIndividualRiskMode;
        public int DefaultSeed;
        /// <summary>
        /// Read only by QuakeCalculationParameters, and DefaultIncludeExtraCosts below only by
        /// FloodCalculationParameters, so other perils ignore both.
        /// </summary>
        public bool DefaultIncludeLiquefaction;
        public bool DefaultIncludeExtraCosts;
        public bool DefaultStaticMotorVehicles;
        public bool DefaultReportLossByCover;
        public int DefaultNumSamples = 0;
    }

    /// <summary>
    /// Only members marked [DataMember] take part in DataContract serialization.
    /// ComputeAnalyticalLoss, RequestedBreakdowns, MinEventId and MaxEventId are left out of it,
    /// but Clone still copies them.
    /// </summary>
    [DataContract]
    public class CalculationParameters
    {
        public bool ComputeAnalyticalLoss;

        /// <summary>
        /// With defaults, this copies the seed, individual-risk mode, static motor vehicles,
        /// loss-by-cover reporting and sample count. Without them only Seed is set, to 1, and every
        /// other member keeps its type default (false, 0 or null). Liquefaction and extra costs are
        /// left to the Quake and Flood constructors, which run after this one.
        /// </summary>
        public CalculationParameters(DefaultSettings defaults)
        {
            if (defaults != null)
            {
                Seed = defaults.DefaultSeed;
                IndividualRiskMode = defaults.DefaultIndividualRiskMode;
                StaticMotorVehicles = defaults.DefaultStaticMotorVehicles;
                ReportLossByCover = defaults.DefaultReportLossByCover;
                NumSamples = defaults.DefaultNumSamples;
            }
            else
            {
                Seed = 1;
            }
        }

        [DataMember]
        public EnumPeril CalculationType { get; set; }
        [DataMember]
        public string CountryCode { get; set; }
        [DataMember]
        public string BaseCurrency { get; set; }
        [DataMember]
        public decimal InputScaling { get; set; }

        #region Post loss amplification (Demand surge)
        [DataMember]
        public bool IncludePostLossAmplification { get; set; }
        #endregion

        #region IndividualRiskMode

        [DataMember]
        public bool IndividualRiskMode { get; set; }
        #endregion

        #region Flood Parameters
        [DataMember]
        public bool AddExtraCosts { get; set; }
        #endregion

        #region Hail Parameters
        [DataMember]
        public int Seed { get; set; }
        #endregion

        #region Overrides for Limit and Deductible (and HailDeductibleType)

        /// <summary>
        /// Each override is a pair: the EnumParameterOverride member chooses the mode and the
        /// matching value member holds the number to apply. TreeCommon treats any mode other than
        /// None as overridden and only then shows the value.
        /// </summary>
        [DataMember]
        public EnumParameterOverride OverrideLimit { get; set; }
        [DataMember]
        public decimal LimitOverride { get; set; }
        [DataMember]
        public EnumParameterOverride OverrideDeductible { get; set; }
        [DataMember]
        public decimal DeductibleOverride { get; set; }
        
        #endregion

        #region Overrides for Flood

        [DataMember]
        public EnumParameterOverride OverrideFloorHeight { get; set; }
        [DataMember]
        public decimal FloorHeightOverride { get; set; }
        [DataMember]
        public EnumParameterOverride OverrideBuildingType { get; set; }
        [DataMember]
        public int BuildingTypeOverride { get; set; }
        #endregion

        #region Overrides for Cyclone

        [DataMember]
        public EnumParameterOverride OverridePrePostRatio { get; set; }
        [DataMember]
        public decimal PrePostRatioOverride { get; set; }
        [DataMember]
        public EnumParameterOverride OverrideHighRise { get; set; }
        [DataMember]
        public bool HighRiseOverride { get; set; }

        #endregion

        #region Overrides for Quake

        [DataMember]
        public EnumParameterOverride OverrideStructureType { get; set; }
        [DataMember]
        public int StructureTypeOverride { get; set; }
        [DataMember]
        public EnumParameterOverride OverrideYearBuilt { get; set; }
        [DataMember]
        public int YearBuiltOverride { get; set; }
        [DataMember]
        public bool IncludeLiquefaction { get; set; }

        #endregion

        #region Overrides for hail

        [DataMember]
        public bool StaticMotorVehicles { get; set; }

        #endregion

        #region Overrides for Gmcb

        /// <summary>
        /// Not a [DataMember], so it is left out of DataContract serialization. Clone copies the
        /// list reference, so the clone and its source share one list.
        /// </summary>
        public List<EnumResolution> RequestedBreakdowns { get; set; }

        #endregion

        #region Reporting Options

        [DataMember]
        public bool ReportLossByCover { get; set; }
        [DataMember]
        public bool ReportLossTIV { get; set; }

        #endregion

        #region Simulation run parameters
        /// <summary>
        /// Overrides the default number of samples computed in each run (otherwise this comes from server settings)
        /// </summary>
        [DataMember]
        public int NumSamples { get; set; }
        /// <summary>
        /// Only used for a simulation run
        /// </summary>
        public int MinEventId { get; set; }
        /// <summary>
        /// Only used for a simulation run
        /// </summary>
        public int MaxEventId { get; set; }
        #endregion
        /// <summary>
        /// Starts from the null-defaults constructor and then overwrites every property and the
        /// ComputeAnalyticalLoss field in the initializer, so the Seed of 1 set by that constructor
        /// is replaced by the source's seed. The new object is a plain CalculationParameters, so
        /// cloning a Quake or Flood instance yields the base class with the same values.
        /// </summary>
        public virtual CalculationParameters Clone()
        {
            return new CalculationParameters(null)
            {
                AddExtraCosts = this.AddExtraCosts,
                BaseCurrency = this.BaseCurrency,
                BuildingTypeOverride = this.BuildingTypeOverride,
                CalculationType = this.CalculationType,
                ComputeAnalyticalLoss = this.ComputeAnalyticalLoss,
                CountryCode = this.CountryCode,
                DeductibleOverride = this.DeductibleOverride,
                FloorHeightOverride = this.FloorHeightOverride,
                HighRiseOverride = this.HighRiseOverride,
                IncludeLiquefaction = this.IncludeLiquefaction,
                IncludePostLossAmplification = this.IncludePostLossAmplification,
                IndividualRiskMode = this.IndividualRiskMode,
                InputScaling = this.InputScaling,
                LimitOverride = this.LimitOverride,
                MaxEventId = this.MaxEventId,
                MinEventId = this.MinEventId,
                NumSamples = this.NumSamples,
                OverrideBuildingType = this.OverrideBuildingType,
                OverrideDeductible = this.OverrideDeductible,
                OverrideFloorHeight = this.OverrideFloorHeight,
                OverrideHighRise = this.OverrideHighRise,
                OverrideLimit = this.OverrideLimit,
                OverridePrePostRatio = this.OverridePrePostRatio,
                OverrideStructureType = this.OverrideStructureType,
                OverrideYearBuilt = this.OverrideYearBuilt,
                PrePostRatioOverride = this.PrePostRatioOverride,
                ReportLossByCover = this.ReportLossByCover,
                ReportLossTIV = this.ReportLossTIV,
                RequestedBreakdowns = this.RequestedBreakdowns,
                Seed = this.Seed,
                StaticMotorVehicles = this.StaticMotorVehicles,
                StructureTypeOverride = this.StructureTypeOverride,
                YearBuiltOverride = this.YearBuiltOverride,
            };
        }
    }

    [DataContract]
    public class QuakeCalculationParameters : CalculationParameters
    {
        /// <summary>
        /// The base constructor runs first with the same defaults, and this body then adds
        /// liquefaction. Without defaults, both liquefaction and individual-risk mode are switched
        /// on, whereas the base class leaves them false.
        /// </summary>
        public QuakeCalculationParameters(DefaultSettings defaults) : base(defaults)
        {
            if (defaults != null)
            {
                IncludeLiquefaction = defaults.DefaultIncludeLiquefaction;
            }
            else
            {
                this.IncludeLiquefaction = true;
                IndividualRiskMode = true;
            }
        }
    }

    [DataContract]
    public class FloodCalculationParameters : CalculationParameters
    {
        /// <summary>
        /// Works like the quake constructor: with defaults, extra costs come from
        /// DefaultIncludeExtraCosts; without them, extra costs and individual-risk mode are both
        /// turned on.
        /// </summary>
        public FloodCalculationParameters(DefaultSettings defaults) : base(defaults)
        {
            if (defaults != null)
            {
                AddExtraCosts = defaults.DefaultIncludeExtraCosts;
            }
            else
            {
                this.AddExtraCosts = true;
                IndividualRiskMode = true;
            }
        }
    }

    /// <summary>
    /// Adds volcano-only settings on top of the base ones. Its constructor is internal, so code
    /// outside this assembly obtains instances through CalculationParametersFactory.
    /// </summary>
    public class VolcanoCalculationParameters : CalculationParameters
    {
        /// <summary>
        /// Sets ParameterSetId to 1 and selects all volcanoes whether or not defaults are given;
        /// the shared defaults are applied by the base constructor.
        /// </summary>
        internal VolcanoCalculationParameters(DefaultSettings defaults) : base(defaults)
        {
            ParameterSetId = 1;
            AllVolcanoesSelected = true;
        }

        public int ParameterSetId { get; set; }

        public EnumParameterOverride OverrideTimber { get; set; }

        public decimal TimberOverride { get; set; }

        public EnumParameterOverride OverrideConcrete { get; set; }

        public decimal ConcreteOverride { get; set; }

        public double NonStructLowLimit { get; set; }

        public double CleanUpLowLimit { get; set; }

        public IEnumerable<string> VolcanoSelection { get; set; }

        public bool AllVolcanoesSelected { get; set; }

        /// <summary>
        /// MemberwiseClone keeps the runtime type and copies every field, including the
        /// volcano-only properties that the base Clone would drop. VolcanoSelection and
        /// RequestedBreakdowns stay shared with the source.
        /// </summary>
        public override CalculationParameters Clone()
        {
            return (CalculationParameters)MemberwiseClone();
        }
    }
}
