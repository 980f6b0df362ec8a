/*
 * Extension helpers that turn a Result's stored settings back into CalculationParameters and
 * render them as text. CalcParams deserializes the AllSettings JSON on every call, and each
 * summary or description method calls it again rather than sharing one parsed object.
 * ToOverrideDescription picks a peril-specific builder, and each builder starts from the common
 * demand-surge, deductible and limit lines and appends its own. The class also holds generic
 * DataContract JSON conversion for settings objects, alongside two plot-info classes.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json;
using Risk.Platform.EFModel;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess
{
    public static class TreeCommon
    {
        // This is here to provide a nice wrapper to be able to get the settings without duplicating logic
        public static CalculationParameters CalcParams(this Result res)
        {
            // Json.NET builds a base CalculationParameters here, so volcano-only properties have
            // nowhere to go. Because the class is marked [DataContract], members without
            // [DataMember] are not read from the JSON.
            return JsonConvert.DeserializeObject<CalculationParameters>(res.AllSettings);
        }

        /// <summary>
        /// Builds a compact one-line summary from the input scaling and each overridden parameter,
        /// with every piece starting with a space. With no scaling and no overrides the result is
        /// an empty string.
        /// </summary>
        public static string ToSummaryString(this Result rlt)
        {
            var cp = rlt.CalcParams();
            var sb = string.Empty;
            // The 0% format multiplies by 100 and rounds, so 0.1 becomes " +10%" with an explicit
            // plus. -0.05 becomes " -5%" because the format already writes the minus sign, and
            // zero adds nothing.
            if (cp.InputScaling > 0)
            {
                sb += string.Format(" +{0:0%}", cp.InputScaling);
            }else if (cp.InputScaling < 0)
            {
                sb += string.Format(" {0:0%}", cp.InputScaling);
            }

            // Override building type and floor height
            if (IsParameterOverridden(cp.OverrideBuildingType))
            {
                sb += " bldg type=" + cp.BuildingTypeOverride;
            }

            if (IsParameterOverridden(cp.OverrideFloorHeight))
            {
                sb += " flr ht=" + cp.FloorHeightOverride;
            }

            // Override Prepost ratio and High rise (if building is high rise or need high rise check)
            if (IsParameterOverridden(cp.OverridePrePostRatio))
            {
                sb += " pre-code=" + cp.PrePostRatioOverride;
            }

            if (IsParameterOverridden(cp.OverrideHighRise))
            {
                sb += " highrise=" + cp.HighRiseOverride;
            }

            // Override deductibles and limits
            if (IsParameterOverridden(cp.OverrideDeductible))
            {
                sb += " deduct=" + cp.DeductibleOverride;
            }

            if (IsParameterOverridden(cp.OverrideLimit))
            {
                sb += " limit=" + cp.LimitOverride;
            }
            return sb;
        }

        /// <summary>
        /// Generates peril-specific article text for the export endpoint result 
        /// </summary>
        /// <param name="res">Input result</param>
        /// <param name="peril">Specific peril type</param>
        /// <param name="countryCode">Country code of the result</param>
        /// <returns>Formatted string of all the numeric or text based overrides that have been made</returns>
        public static string ToOverrideDescription(this Result res, EnumPeril peril, string countryCode)
        {
            // Bushfire and Volcano have no extra settings and use the common description; any
            // unlisted peril throws.
            switch (peril)
            {
                case EnumPeril.RiverineFlood:
                    return res.ToFloodOverrideDescription();
                case EnumPeril.Bushfire:
                    return res.ToOverrideDescription();
                case EnumPeril.Hail:
                    return res.ToHailOverrideDescription();
                case EnumPeril.Quake:
                    return res.ToQuakeOverrideDescription(countryCode);
                case EnumPeril.Cyclone:
                    return res.ToCycloneOverrideDescription();
                case EnumPeril.Volcano:
                    return res.ToOverrideDescription();
                default:
                    throw new ArgumentOutOfRangeException("peril", peril, null);
            }
        }
        /// <summary>
        /// Appends structure type, then the pre-post ratio only for country code "au", then year
        /// built, then the liquefaction flag only for "nz". These comparisons are case-sensitive.
        /// </summary>
        private static string ToQuakeOverrideDescription(this Result rlt, string countryCode)
        {
            var overStr = rlt.ToOverrideDescription();
            var cp = rlt.CalcParams();

            overStr += "Structure Type : " + GetParamOverrideDescription(cp.OverrideStructureType);
            if (IsParameterOverridden(cp.OverrideStructureType))
            {
                overStr += cp.StructureTypeOverride;
            }
            overStr += "\r\n";

            //Pre-Post Ratio is not passed for NZ, so don't even try to display it.  
            if (countryCode == "au")
            {
                overStr += "Pre-Post Ratio : " + GetParamOverrideDescription(cp.OverridePrePostRatio);
                if (IsParameterOverridden(cp.OverridePrePostRatio))
                {
                    overStr += cp.PrePostRatioOverride;
                }
                overStr += "\r\n";
            }

            overStr += "Year Built : " + GetParamOverrideDescription(cp.OverrideYearBuilt);
            if (IsParameterOverridden(cp.OverrideYearBuilt))
            {
                overStr += cp.YearBuiltOverride;
            }
            overStr += "\r\n";

            //Liquefaction settings is only N/A to whole countries, not to all areas in a country, so it has to be passed
            if (countryCode == "nz")
            {
                overStr += "Liquefaction Included: " + (cp.IncludeLiquefaction ? "Yes" : "No");
            }
            // This line break is added for every country, so for codes other than "nz" the text
            // ends with an empty line.
            overStr += "\r\n";

            return overStr;
        }

        /// <summary>
        /// Common lines shared by all perils: demand surge, deductible and limit, each ending in
        /// CRLF. For example, Force with a DeductibleOverride of 500 gives "Deductible : every
        /// value set to 500", while None gives the default wording with no value after it.
        /// </summary>
        private static string ToOverrideDescription(this Result rlt)
        {
            var overStr = string.Empty;
            var cp = rlt.CalcParams();

            overStr += "Demand Surge : " + (cp.IncludePostLossAmplification ? "Included" : "Not included");
            overStr += "\r\n";

            overStr += "Deductible : " + GetParamOverrideDescription(cp.OverrideDeductible);
            if (IsParameterOverridden(cp.OverrideDeductible))
            {
                overStr += cp.DeductibleOverride;
            }
            overStr += "\r\n";
            
            overStr += "Limit : " + GetParamOverrideDescription(cp.OverrideLimit);
            if (IsParameterOverridden(cp.OverrideLimit))
            {
                overStr += cp.LimitOverride;
            }
            overStr += "\r\n";

            return overStr;
        }

        /// <summary>
        /// Adds the extra-costs flag, building type and floor height lines to the common ones.
        /// </summary>
        private static string ToFloodOverrideDescription(this Result rlt)
        {
            var overStr = rlt.ToOverrideDescription();
            var cp = rlt.CalcParams();
      
            overStr += "Extra Costs Included: " + (cp.AddExtraCosts ? "Yes" : "No");
            overStr += "\r\n";

            overStr += "Building type : " + GetParamOverrideDescription(cp.OverrideBuildingType);
            if (IsParameterOverridden(cp.OverrideBuildingType))
            {
                overStr += cp.BuildingTypeOverride;
            }
            overStr += "\r\n";

            overStr += "Floor height : " + GetParamOverrideDescription(cp.OverrideFloorHeight);
            if (IsParameterOverridden(cp.OverrideFloorHeight))
            {
                overStr += cp.FloorHeightOverride;
            }
            overStr += "\r\n";
            return overStr;
        }

        /// <summary>
        /// Adds pre-post ratio and high-rise lines. HighRiseOverride is a bool, so a forced value
        /// appears as True or False.
        /// </summary>
        private static string ToCycloneOverrideDescription(this Result rlt)
        {
            var overStr = rlt.ToOverrideDescription();
            var cp = rlt.CalcParams();
            
            overStr += "Pre-Post Ratio : " + GetParamOverrideDescription(cp.OverridePrePostRatio);
            if (IsParameterOverridden(cp.OverridePrePostRatio))
            {
                overStr += cp.PrePostRatioOverride;
            }

            overStr += "\r\n";
            overStr += "High Rise : " + GetParamOverrideDescription(cp.OverrideHighRise);

            if (IsParameterOverridden(cp.OverrideHighRise))
            {
                overStr += cp.HighRiseOverride;
            }
            overStr += "\r\n";
            return overStr;
        }

        private static string ToHailOverrideDescription(this Result rlt)
        {
            var overStr = rlt.ToOverrideDescription();

            var cp = rlt.CalcParams();

            overStr += "Static Motor Vehicles : " + (cp.StaticMotorVehicles ? "Yes" : "No");

            if (IsParameterOverridden(cp.OverridePrePostRatio))
            {
                // This line starts with its own line break, so when it is absent the static motor
                // vehicles line is followed by a single CRLF.
                overStr += "\r\nPre-Post Ratio : " + GetParamOverrideDescription(cp.OverridePrePostRatio) + cp.PrePostRatioOverride;
            }
            overStr += "\r\n";

            return overStr;
        }

        /// <summary>
        /// The DefaultOnly and Force texts end in "to " so callers can append the value right after
        /// them. The None text is complete because no value follows it. Any other enum value
        /// throws.
        /// </summary>
        private static string GetParamOverrideDescription(EnumParameterOverride param)
        {
            switch (param)
            {
                case EnumParameterOverride.None:
                    return "portfolio value used, blanks set to default";
                case EnumParameterOverride.DefaultOnly:
                    return "portfolio value used, blanks set to ";
                case EnumParameterOverride.Force:
                    return "every value set to ";
                default:
                    throw new ArgumentOutOfRangeException("param");
            }
        }

        private static bool IsParameterOverridden(EnumParameterOverride param)
        {
            // Any mode other than None counts as an override.
            return (param != EnumParameterOverride.None);
        }

        /// <summary>
        /// Serializes with DataContractJsonSerializer for the static type T, so for a
        /// [DataContract] type only [DataMember] members are written. The serializer writes UTF-8,
        /// which is why the bytes are decoded as UTF-8.
        /// </summary>
        public static string SettingsToJson<T>(this T settings)
        {
            var settingsEncoder = new DataContractJsonSerializer(typeof(T));
            var ms = new MemoryStream();
            settingsEncoder.WriteObject(ms, settings);
            var json = Encoding.UTF8.GetString(ms.ToArray());
            ms.Close();
            return json;
        }

        public static T JsonToSettings<T>(this string json) where T : class
        {
            // The JSON text is converted to UTF-16 bytes for the reader. The as cast returns null
            // instead of throwing when the result is not a T.
            var ms = new MemoryStream(Encoding.Unicode.GetBytes(json));
            var settingsDecoder = new DataContractJsonSerializer(typeof(T));
            var settings = settingsDecoder.ReadObject(ms) as T;
            ms.Close();
            return settings;
        }
    }

    /// <summary>
    /// Identifies one result to draw, with its label, color, result type and peril.
    /// </summary>
    public class MultiResultPlotInfo
    {
        public int ResultId { get; set; }
        public string Label { get; set; }
        public string Color { get; set; }
        public EnumResultType Type { get; set; }
        public EnumPeril Peril { get; set; }
    }

    /// <summary>
    /// Marked [Serializable] for runtime serialization; it is the element type of
    /// StructureAggregateSettings.AggregatesToPlot.
    /// </summary>
    [Serializable]
    public class StructureAggregatePlotInfo
    {
        public int StructureAggregateId { get; set; }
        public string AggregateId { get; set; }
        public string Color { get; set; }
    }
}
