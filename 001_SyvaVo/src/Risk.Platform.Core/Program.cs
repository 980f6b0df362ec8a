/*
 * Command-line entry point that parses options, sends NLog output to a file and optionally the
 * console, and in oasis mode builds an OasisLMFCalculator and runs it. It returns 0 only when the
 * run completes. An unknown mode, an option error, a missing config or any exception returns 1.
 * Parameters come either from a full saved parameter file or from an external Oasis config from
 * which the internal half is generated.
 */
using Mono.Options;
using NLog;
using NLog.Config;
using NLog.Targets;
using Risk.Platform.Core.Hosts;
using Risk.Platform.Logic;
using System;
using System.IO;

namespace Risk.Platform.Core
{
    class Program
    {
        private static string _configFile;
        private static string _externalConfigFile;
        private static string _logFile;
        private static string _mode;
        private static bool _isDebug;
        private static bool _logToConsole;

        protected static readonly Logger Logger = LogManager.GetLogger("Risk.Platform.Core.Program");

        static int Main(string[] args)
        {
            return EntryPoint(args);
        }

        /// <summary>
        /// Defaults to platformlogs.txt in the current directory. The minimum level is Debug when
        /// the debug flag is set and Info otherwise.
        /// </summary>
        private static LoggingConfiguration GetLogConfig(string logFile, bool isDebug)
        {
            if (string.IsNullOrEmpty(logFile))
            {
                logFile = Path.Combine(Directory.GetCurrentDirectory(), "platformlogs.txt");
            }
            LoggingConfiguration logConfig = new LoggingConfiguration();
            FileTarget fileTarget = new FileTarget("logfile") { FileName = Path.GetFullPath(logFile) };
            logConfig.AddRule(isDebug ? LogLevel.Debug : LogLevel.Info, LogLevel.Fatal, fileTarget);
            return logConfig;
        }

        private static int EntryPoint(string[] args)
        {
            // The option handlers only set static fields, and no work starts until parsing
            // finishes. Options without "=" take no value.
            OptionSet p = new OptionSet {
                //execution mode
                { "o|oasis", "Oasis mode flag", v => { _mode = "oasis"; } },
                
                { "p|param=", "Calculation Parameter files", v => _configFile = v },
                { "c|extconf=", "External Calculation Parameter files", v => _externalConfigFile = v },
                { "d|debug", "Turn on debug mode", v => _isDebug = true},
                { "l|log=", "Log file", v => _logFile = v },
                { "x|console", "Debug log to console", v=> _logToConsole = true},
            };

            try
            {
                p.Parse(args);
                LoggingConfiguration logConfig = GetLogConfig(_logFile, _isDebug);
                // The console rule logs from Debug upward whatever the debug flag says.
                if (_logToConsole)
                {
                    var consoleTarget = new ConsoleTarget("logconsole");
                    logConfig.AddRule(LogLevel.Debug, LogLevel.Fatal, consoleTarget);
                }

                // Applied before any work, so every later log call goes to these targets.
                LogManager.Configuration = logConfig;

                switch (_mode)
                {
                    case "oasis":
                        return RunOasisMode() ? 0 : 1;

                    default:
                        Logger.Error("Please choose execution mode. Supported modes are: oasis");
                        return 1;
                }
            }
            catch (OptionException ex)
            {
                Logger.Error(ex, "Optioin Exception occured");
                return 1;
            }
            catch (Exception ex)
            {
                // Any other exception lands here, including license or calculation failures thrown
                // by Run, and gives exit code 1.
                Logger.Error(ex, "General exception occured: " + ex.StackTrace);
                return 1;
            }
        }

        public static bool RunOasisMode()
        {
            HostCalculator<OasisLMFParameters> oasisHost = null;

            // A missing file is skipped silently; the readiness check below then reports the
            // problem.
            if (_configFile != null && File.Exists(_configFile))
            {
                Logger.Info("Full config file: " + _configFile);
                oasisHost = new OasisLMFCalculator(HostCalculationParameters<OasisLMFParameters>.Load(_configFile));
            }
            // Checked second, so when both options are given the external config replaces the host
            // built from the full config file.
            if (_externalConfigFile != null && File.Exists(_externalConfigFile))
            {
                Logger.Info("External config file from oasis: " + _externalConfigFile);
                oasisHost = new OasisLMFCalculator();
                oasisHost.GenerateParameters(_externalConfigFile, null);
            }

            if (oasisHost != null && oasisHost.IsReady())
            {
                // Process-wide settings for embedded use; after this, the user storage lookup
                // returns null.
                Countries.EmbeddedMode = true;
                LocalStorage.GetUserStore = () => null;
                Logger.Info("Working directory: " + oasisHost.Parameters.ExternalParameters.WorkingDirectory);
                Logger.Info("Event batch from " + oasisHost.Parameters.ExternalParameters.MinEventId + " to " + oasisHost.Parameters.ExternalParameters.MaxEventId);
                oasisHost.Run();
                // Reached only if Run returned without throwing.
                Logger.Info("Execution successful! results are stored in: " + oasisHost.Parameters.ExternalParameters.ResultConduit.ConnectionString);
                return true;
            }
            else
            {
                Logger.Error("Risk.Platform is not ready. Some necessary config may be missing!");
                return false;
            }
        }
    }
}
