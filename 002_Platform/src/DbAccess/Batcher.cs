/*
 * Runs calculation, import, export and delete jobs in the background through four
 * producer–consumer queues. Each public Queue method prepares a spec and adds it to a
 * BlockingCollection, attaching a fresh CancellationTokenSource and, for calculations, a
 * calculator. For each queue, one long-running consumer takes specs in order, waits while too many
 * tracked tasks are running, and then starts the work through the shared TrackableTasks, which
 * also supplies the running-job count, the job list and termination. Completion and progress are
 * passed back through reporters and continuations bound to the scheduler captured at construction.
 * Aggregate calculations can wait on earlier calculations recorded in a shared bag, and exports
 * can be grouped through a JobBundle keyed by ExportId.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Risk.Platform.DbAccess.Calculators;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.DbAccess.Export;
using Risk.Platform.DbAccess.Import;
using Risk.Platform.EFModel;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess
{
    public class Batcher : IBatchControl
    {
        private static readonly Logger Logger = LogManager.GetLogger("Batcher");

        /// <summary>
        /// One entry is added for each calculation started, and entries are only ever added.
        /// Aggregate calculations search this bag by result id to find the tasks they must wait on.
        /// </summary>
        private readonly ConcurrentBag<CalculationJob> _calculations = new ConcurrentBag<CalculationJob>();
        private readonly ConduitService _conduitService;
        /// <summary>
        /// Loss, structure and aggregate calculation specs all share this queue, so
        /// StartCalculationTask starts them strictly in the order they were queued.
        /// </summary>
        private readonly BlockingCollection<CalculationJobSpec> _inputQueue = new BlockingCollection<CalculationJobSpec>();
        private readonly BlockingCollection<ImportJobSpec> _importQueue = new BlockingCollection<ImportJobSpec>();
        private readonly BlockingCollection<ExportJobSpec> _exportQueue = new BlockingCollection<ExportJobSpec>();
        private readonly BlockingCollection<DeleteJobSpec> _deleteQueue = new BlockingCollection<DeleteJobSpec>();
        /// <summary>
        /// Shared by all four consumers, so the throttle limit counts running calculations,
        /// imports, exports and deletes together.
        /// </summary>
        private readonly TrackableTasks _trackableTasks = new TrackableTasks();
        private readonly TaskScheduler _ui;

        private const int BusySleepTimems = 30;
        /// <summary>
        /// The throttle threshold read by BlockConsumerWhenBusy. With the strict comparison, a
        /// consumer may proceed while 10 tasks are running.
        /// </summary>
        private const int TrackableConnectionMax = 10;

        public Batcher(ConduitService conduitService)
        {
            _conduitService = conduitService;
            // The constructor must run on a thread that has a synchronization context, because
            // FromCurrentSynchronizationContext throws InvalidOperationException otherwise.
            // Continuations and progress reporters use _ui so that they run on that thread.
            _ui = TaskScheduler.FromCurrentSynchronizationContext();
            // Each consumer gets its own long-running thread so that blocking takes and throttle
            // sleeps do not occupy pool threads. The returned tasks are not kept, so a consumer
            // that dies is visible only through its log entry.
            Task.Factory.StartNew(StartCalculationTask, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            Task.Factory.StartNew(StartImportTask, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            Task.Factory.StartNew(StartExportTask, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            Task.Factory.StartNew(StartDeleteTask, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// Counts tracked tasks of every job kind, including calculations that are still waiting on
        /// prerequisites.
        /// </summary>
        public int RunningJobCount => _trackableTasks.TaskCount;

        public IEnumerable<string> RunningJobList => _trackableTasks.TaskDescriptions;


        /// <summary>
        /// Polls every 30 ms while more than 10 tracked tasks exist, and returns once the count is
        /// 10 or fewer. Starting the next job can therefore bring the count to 11. Only the
        /// consumer thread sleeps, so producers can keep adding to the queue in the meantime.
        /// </summary>
        private void BlockConsumerWhenBusy()
        {
            while (_trackableTasks.TaskCount > TrackableConnectionMax)
                Thread.Sleep(BusySleepTimems);
        }

        /// <summary>
        /// TrackableTasks decides which tasks can be stopped. Specs still waiting in the queues are
        /// not removed.
        /// </summary>
        public void TerminateRunningJobs()
        {
            _trackableTasks.TerminateAllPossibleTasks();
        }

        /// <summary>
        /// Consumer for deletes. For each spec it creates a Deleter and runs Purge as a tracked
        /// task with no cancellation source. DeleteComplete is raised only when the spec has a
        /// NotificationObject and the task succeeds.
        /// </summary>
        private void StartDeleteTask()
        {
            try
            {
                // The consuming enumerable blocks while the queue is empty and removes each item
                // as it is taken, so every spec is handled once by this single loop.
                var consumingEnumerable = _deleteQueue.GetConsumingEnumerable();

                foreach (var job in consumingEnumerable)
                {
                    string pName = "Delete for : " + job.TableName;

                    var currentJob = job;
                    BlockConsumerWhenBusy();

                    // This reporter has no progress or status actions. It is used only to raise
                    // the success handler.
                    var progressReporter = new ProgressReporter(_ui);
                    var del = new Deleter(_conduitService);

                    // A null token is passed because QueueDeleteJob attaches no
                    // CancellationTokenSource to delete specs.
                    var t = _trackableTasks.StartNew(() => del.Purge(currentJob), null, pName);

                    if (currentJob.NotificationObject != null)
                        progressReporter.RegisterSucceededHandler(t, currentJob.NotificationObject.DeleteComplete);
                }
            }
            catch (Exception e)
            {
                // Rethrowing faults the consumer task and ends this loop, so delete specs queued
                // afterwards are never processed.
                Logger.Error(e, " Delete queue dying");
                throw;
            }
        }

        /// <summary>
        /// Consumer for imports. Importers chooses an importer for each spec, the importer gets the
        /// conduit service, and Import runs as a tracked task that can be cancelled through the
        /// spec's token.
        /// </summary>
        private void StartImportTask()
        {
            try
            {
                var consumingEnumerable = _importQueue.GetConsumingEnumerable();

                foreach (var job in consumingEnumerable)
                {
                    string pName = "Import of : " + job.ImportFilePath;

                    var currentJob = job;
                    BlockConsumerWhenBusy();

                    var imp = Importers.GetImporter(currentJob);
                    imp.SetConduitService(_conduitService);
                    // FinaliseImport runs on the UI scheduler, and only when the import ran to
                    // completion; it receives the import's result. A faulted or cancelled import
                    // gets no finalisation here.
                    _trackableTasks
                        .StartNew(() => imp.Import(), currentJob.CancelToken, pName)
                        .ContinueWith(t => imp.TreeViewItemCreator.FinaliseImport(t.Result),
                            CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, _ui);
                }
            }
            catch (Exception e)
            {
                // As with deletes, a thrown exception ends the import consumer for the rest of the
                // run.
                Logger.Error(e, " Import queue dying");
                throw;
            }
        }

        /// <summary>
        /// Consumer for exports. For each spec it builds a progress reporter and an exporter, then
        /// the switch picks the display name, the source object and the export method for the job's
        /// ExportType. The resulting task is tied to the completion notification and, when present,
        /// to the job's bundle.
        /// </summary>
        private void StartExportTask()
        {
            try
            {
                var consumingEnumerable = _exportQueue.GetConsumingEnumerable();

                foreach (var job in consumingEnumerable)
                {
                    var currentJob = job;
                    BlockConsumerWhenBusy();

                    string pName;
                    // One reporter is made for each job and is shared by the Exporter and by the
                    // Excel exporters created in the cases below.
                    var progressReporter = GetProgressReporter(currentJob.NotificationObject);
                    var exporter = new Exporter(_conduitService, currentJob.IsSingletonJob)
                        {ProgressReporter = progressReporter};

                    Task<ExportCompleteOutput> task;

                    // Every case passes the job's token both to TrackableTasks and to the export
                    // call. Cancelling the source returned by QueueExportJob therefore reaches
                    // both the tracked task and the exporter.
                    switch (job.ExportType)
                    {
                        case EnumExportType.PortfolioRows:
                        {
                            pName = job.Portfolio.Label;
                            task = _trackableTasks.StartNew(
                                () => exporter.Export(currentJob.Portfolio, currentJob.DestFilePath,
                                    currentJob.Filters, currentJob.CancelToken.Token),
                                currentJob.CancelToken, "Export for : " + pName);
                            break;
                        }

                        case EnumExportType.ResultEventRows:
                        {
                            pName = job.Result.Label;
                            task = _trackableTasks.StartNew(
                                () => exporter.Export(currentJob.Result, currentJob.DestFilePath,
                                    currentJob.ExportParams, currentJob.CancelToken.Token),
                                currentJob.CancelToken, "Export for : " + pName);
                            break;
                        }

                        case EnumExportType.ResultSqlQuery:
                        {
                            pName = job.Result.Label;
                            task = _trackableTasks.StartNew(
                                () => exporter.ExportSqlQuery(currentJob.Result,
                                    currentJob.ExportParams, currentJob.CancelToken.Token),
                                currentJob.CancelToken, "Export for : " + pName);
                            break;
                        }

                        case EnumExportType.AalResultRows:
                        {
                            pName = job.Result.Label;
                            task = _trackableTasks.StartNew(
                                () => exporter.ExportAal(currentJob.Result, currentJob.DestFilePath,
                                    currentJob.Filters.Resolution, currentJob.CancelToken.Token),
                                currentJob.CancelToken, "Export for : " + pName);
                            break;
                        }

                        case EnumExportType.AnnualsResultRows:
                        {
                            // The display name comes from the structure aggregate if one is set,
                            // otherwise from the result, otherwise from the result pack. ExportId
                            // uses the same order for the annuals and report cases.
                            pName = (currentJob.StructureAggregate == null)
                                ? ((currentJob.Result != null) ? currentJob.Result.Label : currentJob.ResultPack.Name)
                                : currentJob.StructureAggregate.Name;
                            task = _trackableTasks.StartNew(
                                () => exporter.ExportAnnuals(currentJob.AnnualsData, currentJob.DestFilePath,
                                    currentJob.CancelToken.Token),
                                currentJob.CancelToken, "Export for : " + pName);
                            break;
                        }

                        case EnumExportType.RegionalResultRows:
                        {
                            pName = job.Result.Label;
                            task = _trackableTasks.StartNew(
                                () => exporter.ExportRegionalResults(currentJob.Result, currentJob.DestFilePath,
                                    currentJob.Filters.NativeResolution, currentJob.Filters.Resolution,
                                    currentJob.CancelToken.Token),
                                currentJob.CancelToken, "Export for : " + pName);
                            break;
                        }

                        case EnumExportType.AggregateResultRows:
                        {
                            pName = job.ResultPack.Name;
                            task = _trackableTasks.StartNew(
                                () => exporter.Export(currentJob.ResultPack, currentJob.DestFilePath,
                                    currentJob.ExportParams, currentJob.CancelToken.Token),
                                currentJob.CancelToken, "Export for : " + pName);
                            break;
                        }

                        case EnumExportType.AggregateResultSqlQuery:
                        {
                            pName = job.ResultPack.Name;
                            task = _trackableTasks.StartNew(
                                () => exporter.ExportSqlQuery(currentJob.ResultPack,
                                    currentJob.ExportParams, currentJob.CancelToken.Token),
                                currentJob.CancelToken, "Export for : " + pName);
                            break;
                        }

                        case EnumExportType.StructureAggregateResultRows:
                        {
                            pName = job.StructureAggregate.Name;
                            task = _trackableTasks.StartNew(
                                () => exporter.Export(currentJob.StructureAggregate, currentJob.DestFilePath,
                                    currentJob.ExportParams, currentJob.CancelToken.Token),
                                currentJob.CancelToken, "Export for : " + pName);
                            break;
                        }

                        case EnumExportType.StructureAggregateSqlQuery:
                        {
                            pName = job.StructureAggregate.Name;
                            task = _trackableTasks.StartNew(
                                () => exporter.ExportSqlQuery(currentJob.StructureAggregate,
                                    currentJob.ExportParams, currentJob.CancelToken.Token),
                                currentJob.CancelToken, "Export for : " + pName);
                            break;
                        }

                        case EnumExportType.StructureAalResultRows:
                        {
                            pName = job.StructureAggregate.Name;
                            task = _trackableTasks.StartNew(
                                () => exporter.ExportStructureAal(currentJob.StructureAggregate,
                                    currentJob.DestFilePath, currentJob.Filters.Resolution,
                                    currentJob.CancelToken.Token),
                                currentJob.CancelToken, "Export for : " + pName);
                            break;
                        }

                        case EnumExportType.AggregateAalResultRows:
                        {
                            pName = job.ResultPack.Name;
                            // The ResultPackInfo rows are exported together with the pack's table
                            // name and id. A null SimulationYears is passed as 0.
                            task = _trackableTasks.StartNew(
                                () => exporter.ExportAggregateAal(currentJob.ResultPackInfo,
                                    currentJob.DestFilePath,
                                    currentJob.ResultPack.SimulationYears ?? 0,
                                    currentJob.Filters.Resolution, currentJob.Filters.BreakdownType,
                                    currentJob.CancelToken.Token, currentJob.ResultPack.TableName,
                                    currentJob.ResultPack.Id),
                                currentJob.CancelToken, "Export for : " + pName);
                            break;
                        }

                        case EnumExportType.ExportReportExcel:
                        {
                            pName = (currentJob.StructureAggregate == null)
                                ? ((currentJob.Result != null) ? currentJob.Result.Label : currentJob.ResultPack.Name)
                                : currentJob.StructureAggregate.Name;
                            var excelReporter = new ExportExcelReport(_conduitService,
                                currentJob.DestFilePath, currentJob.ExcelPackage,
                                currentJob.ExcelOptions, currentJob.CancelToken.Token,
                                currentJob.IsSingletonJob) {ProgressReporter = progressReporter};

                            task = _trackableTasks.StartNew(
                                () => excelReporter.Export(),
                                currentJob.CancelToken, "Excel Report Export for : " + pName);
                            break;
                        }

                        case EnumExportType.ExportPortfolioExcel:
                        {
                            pName = job.Portfolio.Label;
                            var excelReporter = new ExportExcelPortfolio(_conduitService,
                                currentJob.DestFilePath, currentJob.ExcelPackage,
                                currentJob.ExcelOptions, currentJob.CancelToken.Token,
                                currentJob.IsSingletonJob) {ProgressReporter = progressReporter};

                            task = _trackableTasks.StartNew(
                                () => excelReporter.Export(),
                                currentJob.CancelToken, "Excel Portfolio Export for : " + pName);
                            break;
                        }

                        case EnumExportType.ExportPortfolioPackExcel:
                        {
                            pName = job.PortfolioPack.Name;
                            var excelReporter = new ExportExcelPortfolioPack(_conduitService,
                                currentJob.DestFilePath, currentJob.ExcelPackage,
                                currentJob.ExcelOptions, currentJob.CancelToken.Token,
                                currentJob.IsSingletonJob) {ProgressReporter = progressReporter};

                            task = _trackableTasks.StartNew(
                                () => excelReporter.Export(),
                                currentJob.CancelToken, "Excel Portfolio Package Export for : " + pName);
                            break;
                        }

                        case EnumExportType.ExportImporterErrors:
                        {
                            // Only the file name of the original path is used in the job label.
                            pName = Path.GetFileName(job.OriginalFilePath);
                            var excelReporter = new ExportImporterErrors() {ProgressReporter = progressReporter, Errors = currentJob.Errors };

                            task = _trackableTasks.StartNew(
                                () => excelReporter.Export(currentJob.OriginalFilePath,currentJob.DestFilePath,
                                    currentJob.CancelToken.Token,currentJob.IsSingletonJob),
                                currentJob.CancelToken, "Export for : " + pName);
                            break;
                        }

                        // An unknown ExportType throws inside the try block. That ends the export
                        // consumer, so later export specs are not run.
                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                    // ExportComplete is registered for every export type, so every export spec
                    // needs a NotificationObject.
                    progressReporter.RegisterSucceededHandler(task, currentJob.NotificationObject.ExportComplete);

                    // The bundle's key was registered when the job was queued. Here the task is
                    // attached under the same ExportId, and then the bundle is asked to run;
                    // JobBundle decides whether it is ready.
                    if (currentJob.Sync != null)
                    {
                        currentJob.Sync.AddTask(currentJob.ExportId, task);
                        currentJob.Sync.RunIfReady();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, " Export queue dying");
                throw;
            }
        }

        /// <summary>
        /// Consumer for calculations. For each spec it records a CalculationJob, wires the
        /// calculator to a progress reporter, and starts a tracked task. That task first waits for
        /// any prerequisite results and then runs the calculator with the job's token.
        /// </summary>
        private void StartCalculationTask()
        {
            try
            {
                var consumingEnumerable = _inputQueue.GetConsumingEnumerable();

                foreach (CalculationJobSpec job in consumingEnumerable)
                {
                    string pName = "Calculation for : " + job.ResultsTableTag + " for peril : " + job.CalculationType;

                    BlockConsumerWhenBusy();

                    // This record lets later aggregate calculations find this job by ResultId.
                    // Jobs whose peril is MultiPeril are ignored by that lookup.
                    var calculationJob = new CalculationJob
                    {
                        ResultId = job.ResultId,
                        PerilType = job.CalculationType,
                    };

                    CalculationJobSpec currentJob = job;

                    IProgressReporter progressReporter = GetProgressReporter(currentJob.NotificationObject);

                    // The reporter is set before the task starts, so the calculator reports
                    // progress from its first step.
                    currentJob.Calculator.ProgressReporter = progressReporter;

                    Task<CalculationCompleteOutput> task = _trackableTasks
                        .StartNew(() =>
                        {
                            // The wait happens inside the tracked task, so an aggregate that is
                            // waiting still counts toward the throttle limit. If its prerequisites
                            // cannot be matched, WaitForResultsToBeReady throws TimeoutException
                            // and this task faults before the calculator starts.
                            if (currentJob.NotReadyResultaIds != null)
                                Task.WaitAll(WaitForResultsToBeReady(currentJob.NotReadyResultaIds).ToArray()); 
                            return currentJob.Calculator.Start(currentJob.CancelToken.Token);
                        },
                            currentJob.CancelToken, pName);

                    // Aggregates wait on the task returned by RegisterSucceededHandler, not on the
                    // raw calculation task.
                    calculationJob.TaskToWaitOn = progressReporter.RegisterSucceededHandler(task,
                        currentJob.NotificationObject.CalculationComplete);

                    // Because one consumer handles specs in queue order, a prerequisite queued
                    // before an aggregate is already in the bag when the aggregate's task begins
                    // its lookup.
                    _calculations.Add(calculationJob);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, " Calc queue dying");
                throw;
            }
        }

        /// <summary>
        /// Builds a reporter bound to the UI scheduler whose progress and status actions forward to
        /// the given notifier.
        /// </summary>
        private IProgressReporter GetProgressReporter(IProgressActions notifier)
        {
            return new ProgressReporter(_ui)
            {
                ProgressAction = p =>
                {
                    notifier.SetProgress(p);
                },
                StatusAction = m =>
                {
                    notifier.SetStatus(m);
                }
            };
        }

        /// <summary>
        /// Matches prerequisite result ids to the recorded calculation tasks and makes two
        /// attempts, 100 ms apart. For example, ids [5, 7] with recorded non-MultiPeril jobs for 5
        /// and 7 give two tasks and return at once. With only 5 recorded on both attempts, the
        /// count is 1 against 2 and TimeoutException is thrown.
        /// </summary>
        private IEnumerable<Task> WaitForResultsToBeReady(List<int> notReadyIds)
        {
            IEnumerable<Task> associatedTasks = GetAssociatedTasks(notReadyIds);
            // Count() runs the query. The returned sequence is lazy, so it is evaluated again when
            // the caller converts it to an array.
            if (associatedTasks.Count() == notReadyIds.Count)
                return associatedTasks;
            Thread.Sleep(100);
            associatedTasks = GetAssociatedTasks(notReadyIds);
            if (associatedTasks.Count() == notReadyIds.Count)
                return associatedTasks;
            throw new TimeoutException("An Aggregate Calculation does not have all results ready and no ongoing calculations");
        }

        /// <summary>
        /// MultiPeril jobs are excluded, so only calculations for individual perils are treated as
        /// prerequisites.
        /// </summary>
        private IEnumerable<Task> GetAssociatedTasks(IEnumerable<int> notReadyIds)
        {
            return _calculations
                .Where(c => c.PerilType != EnumPeril.MultiPeril && notReadyIds.Contains(c.ResultId))
                .Select(c => c.TaskToWaitOn);
        }

        /// <summary>
        /// Copies the job's event set, parameters, portfolio, tag and tuning options into a
        /// LossCalculationSpec, and lets LossCalculators pick the calculator. The returned source
        /// is the same one the consumer passes to the tracked task and to Calculator.Start, so the
        /// caller can use it to cancel.
        /// </summary>
        public CancellationTokenSource QueueLossCalculation(CalculationJobSpec calcJob)
        {
            var cancel = new CancellationTokenSource();

            calcJob.CancelToken = cancel;
            var cspec = new LossCalculationSpec
            {
                EventSet = calcJob.EventSetDescriptor,
                Parameters = calcJob.Parameters,
                Portfolio = calcJob.Portfolio,
                ResultTag = calcJob.ResultsTableTag,
                SimulationYears = calcJob.NoYears,
                SingleThreadCalcualtion = calcJob.SingleThreadCalculation,
                BatchExposureSize = calcJob.BatchExposureSize,
                MaxDegreeOfParallelism = calcJob.MaxDegreeOfParallelism,
                SummariesToGenerate = calcJob.SummariesToGenerate,
                DoNotUseLocalCache = calcJob.DoNotUseLocalCache
            };

            // The conduit service is passed for both of the first two arguments.
            calcJob.Calculator = LossCalculators.GetLossCalculator(_conduitService, _conduitService, cspec);

            _inputQueue.Add(calcJob);

            return cancel;
        }

        /// <summary>
        /// Throws ArgumentException when no structure aggregate is set; otherwise it always queues
        /// and returns Success. Only the simulation years, the groundup-retained flag and the
        /// summaries are copied into the spec.
        /// </summary>
        public EnumQueueingResult QueueStructureLossCalculation(CalculationJobSpec calcJob)
        {
            if (calcJob.StructureAggregate == null)
                throw new ArgumentException("No results specified for structure aggregate");

            calcJob.CancelToken = new CancellationTokenSource();
            var cspec = new LossCalculationSpec
            {
                SimulationYears = calcJob.NoYears,
                IncludeStructureGroundupRetained = calcJob.IncludeStructureGroundupRetained,
                SummariesToGenerate = calcJob.SummariesToGenerate
            };

            calcJob.Calculator = new StructureLossCalculator(_conduitService, calcJob.StructureAggregate, cspec);

            _inputQueue.Add(calcJob);

            return EnumQueueingResult.Success;
        }

        public EnumQueueingResult QueueAggregateLossCalculation(CalculationJobSpec calcJob)
        {
            if (calcJob.ResultPack == null)
                throw new ArgumentException("No results specified for aggregate");
            // Every part's result must have state id -1 or 2, or nothing is queued. For example,
            // parts with states 2, -1 and -1 pass, while any part with state 0 returns
            // NotAllResultsAvailable.
            if (calcJob.ResultPack.ResultParts.Where(rp => rp.Result.StateId != -1 && rp.Result.StateId != 2 ).Select(rp => rp.Result.Id).Count() > 0)
                return EnumQueueingResult.NotAllResultsAvailable;
            // Results with state id -1 become prerequisites that the calculation task waits on.
            // With parts for ids 4 (state 2), 8 (-1) and 9 (-1), the list is [8, 9].
            calcJob.NotReadyResultaIds = calcJob.ResultPack.ResultParts.Where(rp => rp.Result.StateId==-1 ).Select(rp => rp.Result.Id).ToList();

            calcJob.CancelToken = new CancellationTokenSource();
            // This path creates its own cancellation source but returns only a status, so callers
            // do not receive the source.
            calcJob.Calculator = new AggregateLossCalculator(_conduitService, calcJob.ResultPack, calcJob.NoYears);

            _inputQueue.Add(calcJob);

            return EnumQueueingResult.Success;
        }

        /// <summary>
        /// The returned source is the one stored on the spec, which the import consumer passes to
        /// TrackableTasks.
        /// </summary>
        public CancellationTokenSource QueueImportJob(ImportJobSpec importJob)
        {
            var cancel = new CancellationTokenSource();

            importJob.CancelToken = cancel;
            _importQueue.Add(importJob);

            return cancel;
        }

        /// <summary>
        /// Delete specs get no cancellation source and are queued as given.
        /// </summary>
        public void QueueDeleteJob(DeleteJobSpec deleteJob)
        {
            _deleteQueue.Add(deleteJob);
        }

        public CancellationTokenSource QueueExportJob(ExportJobSpec exportJob)
        {
            var cancel = new CancellationTokenSource();

            exportJob.CancelToken = cancel;
            // The key is registered with the bundle before queuing. This way the bundle knows
            // every member's id before the consumer attaches each member's task under the same
            // ExportId.
            exportJob.Sync?.AddKey(exportJob.ExportId);
            _exportQueue.Add(exportJob);

            return cancel;
        }
    }

    /// <summary>
    /// Bookkeeping for each started calculation, searched by result id and peril when aggregates
    /// look for prerequisites.
    /// </summary>
    internal class CalculationJob
    {
        /// <summary>
        /// Set to the task returned by RegisterSucceededHandler for this calculation.
        /// </summary>
        public Task TaskToWaitOn { get; set; }
        public IProgressActions NotificationObject { get; set; }
        public int ResultId { get; set; }
        public EnumPeril PerilType { get; set; }
    }

    /// <summary>
    /// Import request. The importer that Importers.GetImporter chooses reads the fields that apply
    /// to the import kind.
    /// </summary>
    public class ImportJobSpec
    {
        // Used for imports from open window
        public string ImportFilePath { get; set; }
        
        public string FilterColumn { get; set; }
 
        public EnumImportUnknownMode UnknownDistributionMode { get; set; }

        // Used to indicate when complete
        public IBatcherCallback BatcherCallback { get; set; }

        public IBatcherCallback ParentBatcherCallback { get; set; }

        /// <summary>
        /// Attached by QueueImportJob, and used as the tracked task's cancel source.
        /// </summary>
        public CancellationTokenSource CancelToken { get; set; }

        // Used for imports from database
        public bool IsDatabaseImport { get; set; }
        public bool IsFromForeignUserDb { get; set; }
        public ConduitService ForeignConduitService { get; set; }
        public string TableName { get; set; }

        // Used for importing loss sets
        public int SourceId { get; set; }
        public IEnumerable<CurrencyRate> ExchangeRates { get; set; }

        public Dictionary<string, string> ColumnMapping { get; set; }
        public string TargetBaseCurrency { get; set; }

    }

    /// <summary>
    /// Export request. The export consumer reads only the properties that apply to ExportType; for
    /// example, PortfolioRows uses Portfolio, DestFilePath, Filters and CancelToken.
    /// </summary>
    public class ExportJobSpec
    {
        public EnumExportType ExportType { get; set; }

        public Portfolio Portfolio { get; set; }
        public PortfolioPack PortfolioPack { get; set; }
        public Result Result { get; set; }
        public ResultPack ResultPack { get; set; }
        public StructureAggregate StructureAggregate { get; set; }
        public IEnumerable<AggregateAalInfo> ResultPackInfo { get; set; }
        public string DestFilePath { get; set; }
        public string OriginalFilePath { get; set; }
        public ImporterErrors Errors { get; set; }
        
        public LossFilterParams ExportParams { get; set; }
        public ExposureFilterParams Filters { get; set; }
        
        public IProgressActions NotificationObject { get; set; }

        /// <summary>
        /// When set, the export is one member of a bundle that registers its key on queuing and
        /// receives its task when the export starts.
        /// </summary>
        public JobBundle Sync { get; set; }
        /// <summary>
        /// Attached by QueueExportJob; its token is passed to both the tracked task and the
        /// exporter.
        /// </summary>
        public CancellationTokenSource CancelToken { get; set; }
        public MultiExportOptions ExcelOptions { get; set; }
        public ExportPackageBase ExcelPackage { get; set; }

        public List<List<PerilGraphDatum>> AnnualsData { get; set; }

        /// <summary>
        /// True when the export has no bundle, or when its bundle's output info marks it as a
        /// singleton bundle. Exporters receive this flag.
        /// </summary>
        public bool IsSingletonJob => Sync == null || Sync.OutputInfo.IsSingletonBundle;

        /// <summary>
        /// Builds the bundle key from a prefix for the type plus the source's id. For example,
        /// PortfolioRows with Portfolio.Id 12 gives "p12", and AggregateAalResultRows with
        /// ResultPack.Id 3 gives "rpaal3".
        /// </summary>
        public string ExportId
        {
            get
            {
                switch (ExportType)
                {
                    case EnumExportType.PortfolioRows:
                        return "p" + Portfolio.Id;
                    case EnumExportType.ResultEventRows:
                        return "r" + Result.Id;
                    case EnumExportType.ResultSqlQuery:
                        return "rs_ql" + Result.Id;
                    case EnumExportType.AggregateResultSqlQuery:
                        return "rp_sql" + ResultPack.Id;
                    case EnumExportType.AggregateResultRows:
                        return "rp" + ResultPack.Id;
                    case EnumExportType.StructureAggregateResultRows:
                        return "sa" + StructureAggregate.Id;
                    case EnumExportType.StructureAggregateSqlQuery:
                        return "sa_sql" + StructureAggregate.Id;
                    case EnumExportType.AalResultRows:
                        return "aal" + Result.Id;
                    case EnumExportType.AnnualsResultRows:
                        // Uses the same source order as the display name. With no structure
                        // aggregate and Result.Id 5 the key is "ann5"; with no structure
                        // aggregate, no result and ResultPack.Id 3 it is "annrp3".
                        return "ann" + (StructureAggregate == null ? (Result != null ? Result.Id.ToString() : "rp" + ResultPack.Id) : "sa" + StructureAggregate.Id);
                    case EnumExportType.ExportReportExcel:
                        return "xr" + (StructureAggregate == null ? (Result != null ? Result.Id.ToString() : "rp" + ResultPack.Id) : "sa" + StructureAggregate.Id);
                    case EnumExportType.ExportPortfolioExcel:
                        return "xp" + Portfolio.Id;
                    case EnumExportType.ExportPortfolioPackExcel:
                        return "xpp" + PortfolioPack.Id;
                    case EnumExportType.ExportImporterErrors:
                        // Importer error exports have no id, so the key comes from the Errors
                        // object's hash code.
                        return "i" + Errors.GetHashCode();
                    case EnumExportType.RegionalResultRows:
                        return "rg" + Result.Id;
                    case EnumExportType.StructureAalResultRows:
                        return "saal" + StructureAggregate.Id;
                    case EnumExportType.AggregateAalResultRows:
                        return "rpaal" + ResultPack.Id;
                    // An unknown type throws here, and QueueExportJob reads ExportId only when a
                    // bundle is set.
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }
    }

}
