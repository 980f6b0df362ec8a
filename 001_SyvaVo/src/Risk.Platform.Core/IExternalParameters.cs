/*
 * Base for host-supplied settings read from JSON: peril, event range, sample count, country, data
 * paths, license file, portfolio and modelling flags.
 */
using Risk.Platform.Logic;

namespace Risk.Platform.Core
{
    public abstract class IExternalParameters
    {
        public EnumPeril Peril;
        public int MinEventId;
        public int MaxEventId;
        public int NumSamples;
        public string CountryCode;
        public string ComplexModelDirectory;
        public string RiskPlatformData;
        public string WorkingDirectory;
        public string LicenseFile;
        public int NumRows;
        public int PortfolioId;
        public bool IndividualRiskMode;
        public bool StaticMotor;
        public bool DemandSurge;
        public float InputScaling;
        public bool ReportLossTIV;
        /// <summary>
        /// Stays 20 when the JSON leaves this field out, and Run passes it to the engine as the
        /// parallelism limit.
        /// </summary>
        public int MaxDegreeOfParallelism = 20;
    }
}
