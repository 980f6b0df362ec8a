/*
 * Runs one loss calculation for a host integration. A derived class supplies the external
 * parameters and the exposure and result conduits, and this base turns them into engine
 * specifications. Parameters must be set before Run, through the constructor, SetParameters or
 * GenerateParameters. Run sets process-wide static state on Countries and LocalStorage: the shared
 * database points at a SQLite file in the working directory, and the hail database sits under the
 * risk platform data folder. It then installs a license, builds a job spec and a matching loss
 * calculation spec, and blocks until the engine finishes.
 */
using Newtonsoft.Json;
using NLog;
using Risk.Platform.DbAccess;
using Risk.Platform.DbAccess.Accessors;
using Risk.Platform.DbAccess.Calculators;
using Risk.Platform.DbAccess.Calculators.Host;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.EFModel;
using Risk.Platform.Logic;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

[assembly: InternalsVisibleTo("Risk.Platform.Testing")]

namespace Risk.Platform.Core
{
    /// <summary>
    /// T is the host-specific external parameter type, and each derived class implements the
    /// abstract hooks for it.
    /// </summary>
    public abstract class HostCalculator<T> where T:IExternalParameters
    {
        protected static readonly Logger Logger = LogManager.GetLogger("HostCalculator");

        /// <summary>
        /// Null until it is assigned, yet Run, InstallLicense and the derived hooks dereference it
        /// without a check.
        /// </summary>
        internal HostCalculationParameters<T> Parameters;
        
        public HostCalculator() {}

        public HostCalculator(HostCalculationParameters<T> parameters)
        {
            Parameters = parameters;
        }

        public void SetParameters(HostCalculationParameters<T> parameters)
        {
            Parameters = parameters;
        }

        /// <summary>
        /// External parameters come from the given JSON file or, when none is given, from the
        /// derived default. The derived class then prepares its conduits. Internal parameters are
        /// read from file or derived from the external values. Finally the external event range,
        /// sample count and country overwrite their internal copies, and any earlier Parameters are
        /// replaced.
        /// </summary>
        public HostCalculationParameters<T> GenerateParameters(string externalParameterFile=null, string internalParameterFile=null)
        {
            Parameters = new HostCalculationParameters<T>();
            
            //external config
            Parameters.ExternalParameters = externalParameterFile == null ? GenerateExternalParameters() : JsonConvert.DeserializeObject<T>(File.ReadAllText(externalParameterFile));
            
            // Must come after ExternalParameters is assigned, because the derived implementation
            // reads it.
            InitialiseExternalConduits();

            //internal config
            Parameters.InternalParameters = internalParameterFile == null ? GenerateInternalParameters(Parameters.ExternalParameters) : JsonConvert.DeserializeObject<CalculationParameters>(File.ReadAllText(internalParameterFile));

            Parameters.CopyExternalToInternal();
            return Parameters;
        }

        protected T GenerateExternalParameters(string filepath)
        {
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(filepath));
        }

        protected abstract T GenerateExternalParameters();
        protected abstract void InitialiseExternalConduits();
        public abstract bool IsReady();

        /// <summary>
        /// Starts from the peril's defaults in CalculationParametersFactory and lays the host flags
        /// over them. Loss by cover is switched off, analytical loss is switched on, and the seed
        /// is fixed at 1. Converting the float InputScaling to decimal throws OverflowException for
        /// NaN or infinity.
        /// </summary>
        private static CalculationParameters GenerateInternalParameters(IExternalParameters externalParameters)
        {
            var p = CalculationParametersFactory.GetCalculationParameters(externalParameters.Peril);
            p.CalculationType = externalParameters.Peril;
            p.IndividualRiskMode = externalParameters.IndividualRiskMode;
            p.StaticMotorVehicles = externalParameters.StaticMotor;
            p.IncludePostLossAmplification = externalParameters.DemandSurge;
            p.InputScaling = (decimal) externalParameters.InputScaling;
            p.ReportLossByCover = false;
            p.ComputeAnalyticalLoss = true;
            p.ReportLossTIV = externalParameters.ReportLossTIV;
            p.Seed = 1;
            return p;
        }

        protected abstract ConduitService GetExposureConduit();
        protected abstract ConduitService GetResultConduit();

        /// <summary>
        /// Run needs Parameters, with both halves set. Setup has to finish before the calculator
        /// starts: the shared database, then its supplementary tables, then the license, then the
        /// hail database.
        /// </summary>
        public void Run()
        {
            const string hazardFolderName = "Hazard";

            // The shared database file is expected in WorkingDirectory, and dates are stored as
            // ticks.
            var sqliteConnString = $"Data Source={Path.Join(Parameters.ExternalParameters.WorkingDirectory, "syvavodbAUS_v2_6.db")};Version=3;DateTimeFormat=Ticks;";

            // Initialize local storage directory for disposable try-and-buy (installed licence dependent) parameter and hazard files.
            Countries.InstalledDb = new HashSet<string> {"au"};

            // Hazard files are read from the Hazard subfolder of RiskPlatformData.
            LocalStorage.SetLocalBasePath(Path.Join(Parameters.ExternalParameters.RiskPlatformData, hazardFolderName));

            // The shared conduit must exist before AddSupplementaryTables and InstallLicense,
            // because both of them use it.
            Countries.SharedDatabaseConduit = new ConduitService(EnumDbBrand.Sqlite, sqliteConnString);
            AddSupplementaryTables(Countries.SharedDatabaseConduit.GetConduit());
            InstallLicense();

            var hailAUS = "syvavodbHAILAUS_v2_6.db";

            // Resolves to RiskPlatformData, then Hazard, then hailaus, then the hail database
            // file.
            string connectionString = $"Data Source={Path.Join(Parameters.ExternalParameters.RiskPlatformData, Path.Join(hazardFolderName, "hailaus"), hailAUS)};Version=3;DateTimeFormat=Ticks;";
            // The same conduit is registered three ways: as the perils database, as the
            // supplemental hail database for au, and for the HailAUS model. It is then passed to
            // the loss calculator as well.
            var hailConduit = new ConduitService(EnumDbBrand.Sqlite, connectionString);
            Countries.PerilsDatabaseConduit = hailConduit;
            Countries.SetSuplementalPerilDatabase("au", EnumPeril.Hail, hailAUS);
            Countries.PerilsDependentDatabaseConduits[ModelDescriptor.HailAUS] = hailConduit;

            // The derived class decides where exposure is read from and where results are written.
            var exposure = GetExposureConduit();
            var result = GetResultConduit();
            var peril = Parameters.ExternalParameters.Peril;
            var country = Parameters.ExternalParameters.CountryCode;
            // The model is chosen from the peril and country, and its code name goes into the
            // event set descriptor.
            var model = ModelDescriptor.EnumPerilToModel(peril, country);
            
            //jobspecs
            var jobSpec = new CalculationJobSpec
            {
                EventSetDescriptor = new EventSetDescriptor(peril, country, model.CodeName, 50000),
                Parameters = Parameters.InternalParameters,
                Portfolio = new Portfolio
                {
                    NoRows = Parameters.ExternalParameters.NumRows,
                    Id = Parameters.ExternalParameters.PortfolioId,
                    StateId = 1,
                    ExposureTableName = "u_exposure",
                },
                ResultsTableTag = "oasis",
                NoYears = 50000,
                SingleThreadCalculation = false,
                BatchExposureSize = 100,
                MaxDegreeOfParallelism = Parameters.ExternalParameters.MaxDegreeOfParallelism,
                SummariesToGenerate = new Dictionary<string, List<EnumResolution>>
                {
                    {
                        country, new List<EnumResolution>()
                        {
                        }
                    }
                },
                DoNotUseLocalCache = false
            };

            //calculation specs
            var calcsSpec = new LossCalculationSpec
            {
                EventSet = jobSpec.EventSetDescriptor,
                Parameters = jobSpec.Parameters,
                Portfolio = jobSpec.Portfolio,
                ResultTag = jobSpec.ResultsTableTag,
                SimulationYears = jobSpec.NoYears,
                SingleThreadCalcualtion = jobSpec.SingleThreadCalculation,
                BatchExposureSize = jobSpec.BatchExposureSize,
                MaxDegreeOfParallelism = jobSpec.MaxDegreeOfParallelism,
                SummariesToGenerate = jobSpec.SummariesToGenerate,
                DoNotUseLocalCache = jobSpec.DoNotUseLocalCache
            };

            //Perform calculation
            jobSpec.Calculator = LossCalculators.GetLossCalculator(hailConduit, exposure, calcsSpec);
            ((UniLossCalculatorBase)jobSpec.Calculator).SetResultConduit(result);
            // A default token can never be cancelled, so the calculation either runs to completion
            // or throws.
            var cancel = new CancellationToken();

            // Both specs are written only at Debug level, as indented JSON.
            Logger.Debug("Calculation started with the following job specifications:\n" + JsonConvert.SerializeObject(jobSpec, Formatting.Indented));
            Logger.Debug("Calculation specification:\n" + JsonConvert.SerializeObject(calcsSpec, Formatting.Indented));

            var watch = new Stopwatch();
            watch.Start();
            jobSpec.Calculator.Start(cancel);
            watch.Stop();
            var ts = watch.Elapsed;
            // Milliseconds are divided by 10 to give hundredths. For example, 1 min 5.237 s logs
            // as 00:01:05.23.
            Logger.Info($".Net Engine executed in: {ts.Hours:00}:{ts.Minutes:00}:{ts.Seconds:00}.{ts.Milliseconds / 10:00}");
        }
      
        /// <summary>
        /// Runs the embedded syvavodbUser SQL only when the shared database has no info table, so
        /// later runs against the same file skip it.
        /// </summary>
        private static void AddSupplementaryTables(ConduitBase conduit)
        {
            if (conduit.TableExists("info")) return;
            using (DbCommand command = conduit.GetCommand(Resource.syvavodbUser))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Throws FileNotFoundException when no license path is set or the file is missing.
        /// Otherwise it parses a code and serial from the file, adds them to the shared database
        /// and checks that the record is there. It throws a general Exception if the record is not
        /// found.
        /// </summary>
        private void InstallLicense()
        {
            var licenseFile = Parameters.ExternalParameters.LicenseFile;

            if (string.IsNullOrEmpty(licenseFile) || !File.Exists(licenseFile))
                throw new FileNotFoundException("No license file has been provided");

            var licenseAccessor = new LicensesAccessor(Countries.SharedDatabaseConduit);
            LicensesAccessor.ParseLicense(File.ReadAllText(licenseFile), out var code, out var serial);

            licenseAccessor.AddLicense(code, serial, 1);
            if (licenseAccessor.HasLicense(code, serial, 1))
            {
                var strLinfo = licenseAccessor.GetStrLinfo("au");
                Logger.Info("Ephemeral license installed");
                Logger.Debug(strLinfo);
                return;
            }

            throw new Exception("Apologies, no valid Contoso license found.");
        }
    }
}
