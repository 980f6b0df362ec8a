using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Risk.Platform.DbAccess.Accessors;
using Risk.Platform.DbAccess.Calculators.Host;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Calculators
{
    /// <summary>
    /// Base of the peril loss calculators: runs the loader's exposure batches through the peril's damage model
    /// on parallel workers, each flushing its losses to its own partial table or file, then merges them into
    /// the loss table u_loss[ResultTag] of the result conduit and builds the summaries a database result asks for.
    /// </summary>
    public abstract class UniLossCalculatorBase : ICalculator
    {
        protected static readonly Logger Logger = LogManager.GetLogger("LossCalculator");

        /// <summary>
        /// In seconds: 10000 s is about 2.8 hours.
        /// </summary>
        protected const int LongNonQueryTimeout = 10000; // in seconds
        /// <summary>
        /// The size is checked only after a whole batch, so a buffer can exceed it by up to one
        /// batch's rows before it is flushed.
        /// </summary>
        private const int FlushSize = 100000; // buffered loss rows per worker before a flush

        /// <summary>
        /// This is static and every constructor sets it, so the spec of the calculator built last
        /// applies to all calculators in the process.
        /// </summary>
        protected static bool DoNotUseLocalCache;

        /// <summary>
        /// The table is loaded once per process, on the first lookup. Lazy's default mode lets
        /// parallel workers share one load, and it also caches an exception thrown by the load.
        /// </summary>
        private static readonly Lazy<Dictionary<int, int>> PostcodeConcordance = new Lazy<Dictionary<int, int>>(LoadPostcodeConcordance);

        /// <summary>
        /// Cresta zones that count as metropolitan for post loss amplification
        /// </summary>
        internal static readonly HashSet<int> MetroCrestas = new HashSet<int>();

        /// <summary>
        /// This is built from MetroCrestas on first use. Crestas added after that are never seen,
        /// and an empty MetroCrestas gives an empty set for the rest of the process.
        /// </summary>
        internal static readonly Lazy<ISet<int>> MetroPostcodes = new Lazy<ISet<int>>(LoadMetroPostcodes);

        protected static readonly Lazy<Dictionary<int, int>> CyclAusCellToWindGridId = new Lazy<Dictionary<int, int>>(() => CyclAusCalculator.LoadCellIDLookup(Countries.SharedDatabaseConduit.GetConduit()));

        private readonly IExposureLoader _loader;
        private readonly LossCalculationSpec _spec;
        private ConduitService _resultConduit;
        private string _status;
        private long _processedRows;
        private int _partialCount;

        protected readonly ConduitService Conduit;
        protected readonly CalculationParameters Parameters;
        protected readonly EventSetDescriptor EventSetParams;
        protected readonly string ModelName;
        protected string ModelVersionInfo;
        protected string InitErrorMessage;
        protected bool HasLogWarnings;
        protected int TotalRowsWithNoEvent;

        protected UniLossCalculatorBase(ConduitService conduitService, IExposureLoader loader, LossCalculationSpec spec)
        {
            Conduit = conduitService;
            _resultConduit = conduitService;
            _loader = loader;
            _spec = spec;
            Parameters = spec.Parameters;
            EventSetParams = spec.EventSet;
            DoNotUseLocalCache = spec.DoNotUseLocalCache;
            ModelName = ModelDescriptor.InstanceToModel(this).ToString();
            // The scale is one plus the extra fraction, e.g. an InputScaling of 0.1 gives 1.1.
            _loader.InputScale = 1 + Parameters.InputScaling;
        }

        public IProgressReporter ProgressReporter { get; set; }

        protected string Status
        {
            get { return _status; }
            set
            {
                _status = value;
                ProgressReporter?.ReportStatus(_status);
            }
        }

        protected abstract bool InitCalculation();

        protected abstract void CalculateLosses(IEnumerable<UniExposure> exposures, UniLossBuffer losses);

        protected abstract void CalculateLossesForHost(IEnumerable<UniExposure> exposures, List<LocationLosses> losses);

        /// <summary>
        /// Where the losses go; by default the conduit of the event databases
        /// </summary>
        public void SetResultConduit(ConduitService resultConduit)
        {
            _resultConduit = resultConduit;
        }

        public CalculationCompleteOutput Start(CancellationToken cancelToken)
        {
            var watch = Stopwatch.StartNew();
            var output = new CalculationCompleteOutput
            {
                PerilType = EventSetParams.Peril,
                SimulationYears = _spec.SimulationYears,
                ModelVersionInfo = ModelVersionInfo,
                OriginatingTreeItemName = _spec.Portfolio?.Label,
                IncludedStructureGroundupRetained = _spec.IncludeStructureGroundupRetained,
                SummariesInfo = new List<AvailableTableInfo>()
            };
            // A worker's partial is added as soon as it is created, so the finally block can close
            // every partial and the catch can clean up every one, even if its worker never reached
            // its final flush.
            var partials = new ConcurrentBag<PartialLosses>();
            var tags = new ConcurrentBag<string>();
            CalculatorsAccessor accessor = null;
            try
            {
                cancelToken.ThrowIfCancellationRequested();
                ProgressReporter?.ReportProgress(0);
                // This runs before any accessor or partial exists, so a model that is not ready
                // leaves nothing behind to clean up.
                if (!InitCalculation())
                {
                    output.CompletionStatus = EnumCalculationResult.NotReady;
                    output.ErrorInfo = InitErrorMessage ?? Status;
                    Logger.Error(ModelName + " is not ready: " + output.ErrorInfo);
                    return output;
                }

                Status = "Calculating " + ModelName + " losses";
                accessor = new CalculatorsAccessor(_resultConduit);
                // Single-threaded wins over MaxDegreeOfParallelism. -1 places no limit on the
                // number of workers.
                var options = new ParallelOptions
                {
                    MaxDegreeOfParallelism = _spec.SingleThreadCalcualtion ? 1 : _spec.MaxDegreeOfParallelism > 0 ? _spec.MaxDegreeOfParallelism : -1,
                    CancellationToken = cancelToken
                };
                Parallel.ForEach(_loader, options,
                    () =>
                    {
                        // Tags run _1, _2, … across all workers. The count is never reset, so a
                        // second Start on the same instance continues the numbering.
                        var partial = new PartialLosses(this, accessor, "_" + Interlocked.Increment(ref _partialCount));
                        partials.Add(partial);
                        return partial;
                    },
                    (batch, state, partial) =>
                    {
                        CalculateLosses(batch, partial.Losses);
                        // The buffer is flushed once it reaches FlushSize, which bounds each
                        // worker's memory; the rest is flushed when the worker finishes.
                        if (partial.Losses.Length >= FlushSize) partial.Flush();
                        ReportProgress(batch.Count);
                        return partial;
                    },
                    partial =>
                    {
                        // A tag is collected only here, after the worker's final flush, so only
                        // partials that were fully written are combined.
                        partial.Flush();
                        tags.Add(partial.Tag);
                    });

                Status = "Combining " + ModelName + " losses";
                output.LossTableName = accessor.CombinePartialResults(_spec.ResultTag, tags);
                // Summaries are built only for a database result, and not when the exposures come
                // from a file loader. When summaries are requested, Portfolio must be set, because
                // its exposure table is read.
                if (_resultConduit.DbBrand != EnumDbBrand.FlatFileWriter && !(_loader is ExposureFileLoader) && _spec.SummariesToGenerate != null)
                {
                    foreach (var summary in _spec.SummariesToGenerate)
                    {
                        output.SummariesInfo.AddRange(accessor.CreateUniLossSummaries(output.LossTableName, _spec.Portfolio.ExposureTableName, summary.Key, summary.Value));
                    }
                }
                if (_resultConduit.DbBrand == EnumDbBrand.FlatFileWriter)
                {
                    // For a flat-file result the connection string is a file path. The output is
                    // its folder, plus the one loss file named after the table.
                    output.Path = Path.GetDirectoryName(_resultConduit.ConnectionString);
                    output.Files = new[] { output.LossTableName };
                }
                output.CompletionStatus = EnumCalculationResult.Success;
                Logger.Info(ModelName + ": " + _processedRows + " exposures, " + TotalRowsWithNoEvent + " without events" + (HasLogWarnings ? ", with warnings in the log" : ""));
            }
            catch (Exception ex)
            {
                // Parallel.ForEach wraps worker exceptions in an AggregateException, so the first
                // inner exception is checked as well.
                var cancelled = ex is OperationCanceledException || ex.InnerException is OperationCanceledException;
                output.CompletionStatus = cancelled ? EnumCalculationResult.Cancelled
                    : ex is DbException || ex.InnerException is DbException ? EnumCalculationResult.DatabaseException
                    : EnumCalculationResult.GeneralException;
                output.ErrorInfo = ModelName + " calculation " + (cancelled ? "cancelled" : "failed: " + ex.Message);
                Logger.Error(ex, output.ErrorInfo);
                // Partial tables are dropped only on SQL Server. Sqlite partial files are deleted
                // by Close, and flat-file partials stay in the temp directory.
                if (accessor != null && _resultConduit.DbBrand == EnumDbBrand.SqlServer)
                {
                    accessor.CleanupPartialResults(_spec.ResultTag, new ConcurrentBag<string>(partials.Select(p => p.Tag)));
                }
            }
            finally
            {
                // Partials are closed on every outcome, before the shared accessor, releasing
                // their own connections and Sqlite files.
                foreach (var partial in partials) partial.Close();
                accessor?.Dispose();
                watch.Stop();
                output.CalculationDuration = watch.Elapsed;
            }
            return output;
        }

        /// <summary>
        /// Runs the loader's batches through the damage model for a host, which grosses and accumulates each location's losses
        /// </summary>
        public List<LocationLosses> StartForHost(CancellationToken cancelToken)
        {
            // This adds a progress entry for the model only when there is none yet.
            HostCalculatorBase.CalcProgress.GetOrAdd(ModelDescriptor.InstanceToModel(this), m => new CalculationProgress());
            // Unlike Start, a model that is not ready throws here, and batches run one after
            // another on the calling thread with no partial tables.
            if (!InitCalculation())
            {
                throw new InvalidOperationException(InitErrorMessage ?? Status);
            }
            var losses = new List<LocationLosses>();
            foreach (var batch in _loader)
            {
                cancelToken.ThrowIfCancellationRequested();
                CalculateLossesForHost(batch, losses);
            }
            return losses;
        }

        private void ReportProgress(int batchSize)
        {
            // Workers report at the same time, hence the interlocked add.
            var processed = Interlocked.Add(ref _processedRows, batchSize);
            var total = _spec.Portfolio?.NoRows ?? 0;
            if (total > 0)
            {
                // For example, 2500 of 10000 rows gives 25. The value is capped at 100, and
                // nothing is reported while the row total is unknown (0).
                ProgressReporter?.ReportProgress((int)Math.Min(100, 100 * processed / total));
            }
        }

        /// <summary>
        /// True when the model's local parameter and hazard files are present under the local base path,
        /// copying them in from the user store when there is one
        /// </summary>
        protected static bool VerifyLocalStore(EnumPeril peril, string countryCode)
        {
            var codeName = ModelDescriptor.EnumPerilToModel(peril, countryCode).CodeName;
            var localFolder = Path.Combine(LocalStorage.LocalBasePath, codeName);
            var userStore = LocalStorage.GetUserStore?.Invoke();
            // Only the top-level files of the user store folder are copied; subfolders are not.
            if (!Directory.Exists(localFolder) && userStore != null && Directory.Exists(Path.Combine(userStore, codeName)))
            {
                // copied beside it first, so that the folder appears only once every file is in it
                var copyFolder = localFolder + ".copy";
                // A .copy folder left by an interrupted copy is reused, and its files are
                // overwritten.
                Directory.CreateDirectory(copyFolder);
                foreach (var file in Directory.GetFiles(Path.Combine(userStore, codeName)))
                {
                    File.Copy(file, Path.Combine(copyFolder, Path.GetFileName(file)), true);
                }
                Directory.Move(copyFolder, localFolder);
            }
            if (Directory.Exists(localFolder)) return true;
            Logger.Error("Local files of " + codeName + " not found in " + localFolder);
            return false;
        }

        /// <summary>
        /// One column of an event table, by event id
        /// </summary>
        protected static Dictionary<int, T> LoadEventProperty<T>(ConduitBase conduit, string dbName, string table, string column)
        {
            var ret = new Dictionary<int, T>();
            // Duplicate event ids keep the value of the last row read.
            using (var cmd = conduit.GetCommand("SELECT event_id, " + column + " FROM " + conduit.MakeMultipartIdentifier(dbName, table)))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // The value is converted to T.
                    ret[Convert.ToInt32(reader["event_id"])] = (T)Convert.ChangeType(reader[column], typeof(T));
                }
            }
            // The conduit is closed once the values are read. It reopens on its next use.
            conduit.Close();
            return ret;
        }

        /// <summary>
        /// Geographic postcode of a (delivery) postcode, 0 when unknown
        /// </summary>
        internal static int AusGeoPostcode(int postcode)
        {
            // A non-positive postcode gives 0 without loading the table.
            if (postcode <= 0) return 0;
            return PostcodeConcordance.Value.TryGetValue(postcode, out var geoPostcode) ? geoPostcode : 0;
        }

        /// <summary>
        /// Geographic postcode that the hail model resolves a postcode to, 0 when unknown
        /// </summary>
        protected static int HailAusGeoPostcode(int postcode)
        {
            return AusGeoPostcode(postcode);
        }

        private static Dictionary<int, int> LoadPostcodeConcordance()
        {
            var ret = new Dictionary<int, int>();
            var conduit = Countries.SharedDatabaseConduit.GetConduit();
            using (var cmd = conduit.GetCommand("SELECT postcode_delivery, postcode FROM " + conduit.MakeMultipartIdentifier(Countries.ModelDb["au"], "rf_postcode_concordance")))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Duplicate delivery postcodes keep the last row read.
                    ret[Convert.ToInt32(reader["postcode_delivery"])] = Convert.ToInt32(reader["postcode"]);
                }
            }
            conduit.Close();
            return ret;
        }

        private static ISet<int> LoadMetroPostcodes()
        {
            var ret = new HashSet<int>();
            // With no metro crestas, the query is skipped.
            if (!MetroCrestas.Any()) return ret;
            var conduit = Countries.SharedDatabaseConduit.GetConduit();
            // The crestas become an integer list, e.g. {3, 7} gives "IN (3,7)".
            using (var cmd = conduit.GetCommand("SELECT DISTINCT postcode FROM " + conduit.MakeMultipartIdentifier(Countries.ModelDb["au"], "cresta_to_postcode") + " WHERE cresta IN (" + string.Join(",", MetroCrestas) + ")"))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    ret.Add(Convert.ToInt32(reader["postcode"]));
                }
            }
            conduit.Close();
            return ret;
        }

        /// <summary>
        /// The losses of one worker and the partial table or file they are flushed to
        /// </summary>
        private class PartialLosses
        {
            public readonly string Tag;
            public readonly UniLossBuffer Losses = new UniLossBuffer();
            private readonly string _tableName;
            private readonly CalculatorsAccessor _accessor;
            private readonly CalculatorsAccessor _ownAccessor;
            private readonly string _ownFile;

            public PartialLosses(UniLossCalculatorBase calculator, CalculatorsAccessor accessor, string tag)
            {
                Tag = tag;
                var resultTag = calculator._spec.ResultTag;
                // For example, result tag "x" and worker tag "_3" give LossTableName("x_3").
                _tableName = CalculatorsAccessor.LossTableName(resultTag + tag);
                _accessor = accessor;
                var resultConduit = calculator._resultConduit;
                switch (resultConduit.DbBrand)
                {
                    case EnumDbBrand.SqlServer:
                        // a connection of the worker's own: a connection serves one thread
                        _ownAccessor = new CalculatorsAccessor(resultConduit);
                        break;
                    case EnumDbBrand.FlatFileWriter:
                        // a failed run of this process may have left its partial file behind
                        File.Delete(Path.Combine(FileConduit.GetTempDir(), _tableName));
                        break;
                    case EnumDbBrand.Sqlite:
                        // the merge attaches each partial as its own database file, named after the result's file plus the tag
                        var builder = new SQLiteConnectionStringBuilder(resultConduit.ConnectionString);
                        // For example, "res.db" becomes "res.db_2".
                        builder.DataSource += tag;
                        _ownFile = builder.DataSource;
                        File.Delete(_ownFile);
                        _ownAccessor = new CalculatorsAccessor(new ConduitService(EnumDbBrand.Sqlite, builder.ConnectionString));
                        break;
                }
                // Where a partial has its own accessor, its partial tables are created up front
                // and every flush goes to them.
                if (_ownAccessor != null)
                {
                    _ownAccessor.CreateUniLossTables(resultTag + tag);
                    _accessor = _ownAccessor;
                }
            }

            public void Flush()
            {
                _accessor.FlushLosses(Losses, _tableName);
                // Rows are cleared only after a flush succeeds, so none are written twice. If the
                // flush throws, they stay in the buffer.
                Losses.Clear();
            }

            public void Close()
            {
                _ownAccessor?.Dispose();
                // The Sqlite partial file is deleted on success and on failure alike.
                if (_ownFile != null) File.Delete(_ownFile);
            }
        }
    }
}
