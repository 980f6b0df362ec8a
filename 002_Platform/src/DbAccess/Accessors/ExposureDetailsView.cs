/*
 * Display models for one exposure's details. Each model assembles its stored text lines for
 * location, finance and covers into newline-separated text, leaving out any line that is null or
 * empty. Location properties are kept as JSON in Props and turned into labelled text only when
 * read.
 */
using System.Collections.Generic;
using System.Linq;
using Risk.Platform.DbAccess.Import;

namespace Risk.Platform.DbAccess.Accessors
{
    public class CountAndTsi
    {
        public int Num { get; set; }

        public double Tsi { get; set; }
    }
    public class ExposureDetailsView
    {

        public string LocId { get; set; }

        public string LatLongLine { get; set; }
        public string AddressLine { get; set; }
        public string UsingResolution { get; set; }
        public string CountryCode { get; set; }

        public string State { get; set; }

        public string ZoneLine { get; set; }

        public string CatchmentLine { get; set; }
        public string LrgLine { get;  set; }
        public string MedLine { get;  set; }
        public string FineLine { get;  set; }

        public string LobLine { get; set; }

        public string Props { get; set; }

        public string Currency { get;  set; }

        public string BaseCurrency { get; set; }

        public int Modelled { get;  set; }

        public int OriginFileLine { get; set; }

        public SharedFinanceDetailsView Finance { get; set; }
        public IList<CoverDetailsView> Covers { get;  set; }

        /// <summary>
        /// Null when Covers is null; otherwise one entry per cover, in list order.
        /// </summary>
        public IList<string> CoversInfo => Covers?.Select(c => c.CoverInfo).ToList();

        /// <summary>
        /// Each present line ends in a newline, in the order LatLongLine, AddressLine, FineLine,
        /// MedLine, LrgLine, ZoneLine, then State. Country and Currency are always added, so null
        /// values print as bare labels, e.g. "Country: " followed by a newline.
        /// </summary>
        public string LocationInfo => (string.IsNullOrEmpty(LatLongLine) ? string.Empty : LatLongLine +"\n") +
                                      (string.IsNullOrEmpty(AddressLine) ? string.Empty : AddressLine + "\n")+
                                      (string.IsNullOrEmpty(FineLine) ? string.Empty : FineLine + "\n") +
                                      (string.IsNullOrEmpty(MedLine) ? string.Empty : MedLine + "\n")+
                                      (string.IsNullOrEmpty(LrgLine) ? string.Empty : LrgLine + "\n")+
                                      (string.IsNullOrEmpty(ZoneLine) ? string.Empty : ZoneLine + "\n") +
                                      (string.IsNullOrEmpty(State) ? string.Empty : "State: " + State + "\n") +
                                      "Country: " + CountryCode + "\n" +
                                      "Currency: " + Currency + "\n";

        /// <summary>
        /// Props is deserialized again on every read. A null Props or a JSON null gives an empty
        /// string, and malformed JSON throws from the deserializer. Only properties that have a
        /// value are listed, each on its own line with a leading space.
        /// </summary>
        public string LocationProps
        {
            get
            {
                string locProps = "";
                var p = Props == null ? null : Newtonsoft.Json.JsonConvert.DeserializeObject<LocationProperties>(Props);
                if (p != null)
                {
                    locProps = !p.BuildingTypeId.HasValue ? string.Empty : " Building Type Id: " + p.BuildingTypeId + "\n";
                    locProps += !p.FloorHeight.HasValue ? string.Empty : " Floor Height: " + p.FloorHeight + "\n";
                    locProps += !p.Highrise.HasValue ? string.Empty : " Highrise: " + p.Highrise + "\n";
                    locProps += !p.StructureType.HasValue ? string.Empty : " Structure Type: " + p.StructureType + "\n";
                    locProps += !p.PrePostRatio.HasValue ? string.Empty : " Pre-Post Ratio: " + p.PrePostRatio + "\n";
                    locProps += !p.YearBuilt.HasValue ? string.Empty : " Year Built: " + p.YearBuilt + "\n";
                    locProps += !p.NumRisks.HasValue ? string.Empty : " Number of Risks: " + p.NumRisks + "\n";
                }
                return locProps;
            }
        }
    }

    public class SharedFinanceDetailsView
    {
        public string SharedDeductibleLine { get; set; }
        public string SharedLimitLine { get; set; }
        /// <summary>
        /// Each present line is preceded by a newline, so non-empty output starts with a line break
        /// and can follow other text directly; with both lines empty the result is an empty string.
        /// </summary>
        public override string ToString()
        {
            return (string.IsNullOrEmpty(SharedDeductibleLine) ? string.Empty : "\n" + SharedDeductibleLine) +
                   (string.IsNullOrEmpty(SharedLimitLine) ? string.Empty : "\n" + SharedLimitLine);
        }
    }

    public class CoverDetailsView
    {
        public  string CoverLine { get; set; }
        public string PerilLine { get; set; }
        public string ValueLine { get; set; }
        public string DeductibleLine { get;  set; }
        public string LimitLine { get;  set; }

        /// <summary>
        /// Cover and value always share the first line, even when empty; deductible and limit
        /// follow on lines indented by six spaces, and only when set.
        /// </summary>
        public string CoverInfo => CoverLine + ": " + ValueLine +
                                   (string.IsNullOrEmpty(DeductibleLine)? string.Empty : "\n      " +DeductibleLine) +
                                   (string.IsNullOrEmpty(LimitLine) ? string.Empty : "\n      " +LimitLine);
    }

}
