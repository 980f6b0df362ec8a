/*
 * Builds an aggregate loss table for a result pack, then the view caches derived from it,
 * reporting progress and status along the way. It returns a CalculationCompleteOutput that
 * describes either success or the kind of failure. The constructor validates the pack and prepares
 * the union statement through an Accessor; Start then runs generation followed by cache creation
 * through that same Accessor. If a failure happens after the aggregate table has been named,
 * DeleteAggregateResults is called for it. Pause, Continue and Abort are not supported, so a run
 * can only be stopped through the token given to Start.
 */
using System.Linq;
using System.Threading;
using NLog;
using Risk.Platform.DbAccess.Accessors;
using Risk.Platform.EFModel;
using Risk.Platform.Logic;
using System;
using System.Data.Common;

namespace Risk.Platform.DbAccess.Calculators
{
    internal class AggregateLossCalculator : ICalculator
    {
        protected static NLog.Logger Logger = LogManager.GetLogger("AggregateLossCalculator");

        public Risk.Platform.Logic.IProgressReporter ProgressReporter { get; set; }

        private readonly Accessor _dbAccess;
        private readonly ResultPack EFResultPack;
        private readonly string _aggregateUnionStatement;
        private readonly bool _isInvalid;
        private readonly string _invalidErrorInfo;
        private readonly int _noYears;
        private readonly string _packName;

        private string _status;
        /// <summary>
        /// The setter reports to ProgressReporter only when the text actually changes, and it skips
        /// reporting when no reporter is attached.
        /// </summary>
        public string Status
        {
            get { return _status; }
            protected set
            {
                if (_status != value)
                {
                    _status = value;
                    if (ProgressReporter != null) ProgressReporter.ReportStatus(_status);

                }
            }
        }
        private readonly Risk.Platform.Logic.EnumResultPackBreakdown _initialSelectedBreakdown;

        /// <summary>
        /// Validation does not throw: it records an invalid flag and a message, and Start returns
        /// them later. If both checks fail, the second message replaces the first. The union
        /// statement is built here even for an invalid pack.
        /// </summary>
        public AggregateLossCalculator(Risk.Platform.DbAccess.Connections.ConduitService conduitService, ResultPack resultPack, int noYears)
        {
            {
                if (!resultPack.ResultParts.Any())
                {
                    _isInvalid = true;
                    _invalidErrorInfo = "Nothing to aggregate.";
                }

                // With no parts, FirstOrDefault gives 0 and the following Any finds nothing, so
                // only the empty-pack message applies.
                var firstNoYears = resultPack.ResultParts.Select(rp => rp.Result.SimulationYears).FirstOrDefault();

                // For example, parts with 10000, 10000 and 5000 simulation years mark the pack
                // invalid.
                if (resultPack.ResultParts.Any(rp => rp.Result.SimulationYears != firstNoYears))
                {
                    _isInvalid = true;
                    _invalidErrorInfo = "Not all results in the aggreagate have the same number of simulation years.";
                }
            }

            EFResultPack = resultPack;
            _packName = resultPack.Name;
            _noYears = noYears;
            // BreakdownId is cast straight to the enum; this breakdown is passed on when the
            // annual graph cache is built.
            _initialSelectedBreakdown = (Risk.Platform.Logic.EnumResultPackBreakdown)resultPack.BreakdownId;
            _dbAccess = new Accessor(conduitService);
            _aggregateUnionStatement = _dbAccess.GetAggregateResultsUnionStatement(resultPack);
        }

        #region ICalculator Methods


        public CalculationCompleteOutput Start(CancellationToken cancelToken)
        {
            string aggName = null;
            try
            {
                // The token is checked only here, before any database work; once generation
                // starts, the run ends in completion or failure.
                cancelToken.ThrowIfCancellationRequested();

                if (_isInvalid)
                {
                    return new CalculationCompleteOutput
                    {
                        CompletionStatus = EnumCalculationResult.Invalid,
                        ErrorInfo = _invalidErrorInfo
                    };
                }

                // Unlike the Status setter, these progress calls have no null check, so
                // ProgressReporter must be set before Start is called.
                ProgressReporter.ReportProgress(50);

                var start = DateTime.Now;

                Status = "Generating base aggregates table...";
                // aggName is assigned only when generation returns, so a failure inside
                // GenerateAggregateResults leaves it null and the catch blocks delete nothing.
                aggName = _dbAccess.GenerateAggregateResults(EFResultPack, _noYears, _aggregateUnionStatement);

                Status = "Creating result view tables...";
                ProgressReporter.ReportProgress(80);
                // All three caches are keyed by the new table name and the pack id, so they must
                // follow generation.
                _dbAccess.CreateAggregateEventLossCache(aggName, EFResultPack.Id);
                _dbAccess.CreateAnnualAggregateGraphCache(aggName, EFResultPack.Id, _noYears, _initialSelectedBreakdown);
                _dbAccess.CreateAnnualAggregateCache(aggName, EFResultPack.Id);

                ProgressReporter.ReportProgress(100);

                // CalculationDuration covers generation and cache creation only, not the
                // validation and cancellation checks before them.
                return new CalculationCompleteOutput
                {
                    PerilType = Logic.EnumPeril.MultiPeril,
                    SimulationYears = _noYears,
                    LossTableName = aggName,
                    CalculationDuration = DateTime.Now.Subtract(start),
                    CompletionStatus = EnumCalculationResult.Success,
                    ModelVersionInfo = "Aggregate Loss Calculator version 1.0",
                    OriginatingTreeItemName = _packName
                };
            }
            catch (DbException dbe)
            {
                // Database errors are logged and then reported through Status, whose final text
                // becomes ErrorInfo.
                Logger.Error(dbe, "AggregateLossCalculator Database Exception");
                Status = "AggregateLossCalculator Database Exception " + dbe.Message;

                // cleanup
                if (aggName != null)
                {
                    _dbAccess.DeleteAggregateResults(aggName);
                }

                return new CalculationCompleteOutput
                {
                    CompletionStatus = EnumCalculationResult.DatabaseException,
                    ErrorInfo = Status
                };
            }
            catch (Exception ex)
            {
                // cleanup
                if (aggName != null)
                {
                    _dbAccess.DeleteAggregateResults(aggName);
                }

                // Cleanup runs before this check, so a cancelled run also removes its table; the
                // cancellation text is appended straight onto the existing Status with no
                // separator.
                if (ex is OperationCanceledException)
                {
                    Status = Status + "Cancel " + ex.Message;
                    return new CalculationCompleteOutput
                    {
                        CompletionStatus = EnumCalculationResult.Cancelled,
                        ErrorInfo = Status
                    };
                }

                Logger.Error(ex, "AggregateLossCalculator Calculation Exception");
                Status = "AggregateLossCalculator Calculation Exception " + ex.Message;
                return new CalculationCompleteOutput
                {
                    CompletionStatus = EnumCalculationResult.GeneralException,
                    ErrorInfo = Status
                };
            }
        }

        /// <summary>
        /// Pausing, resuming and aborting all throw NotSupportedException.
        /// </summary>
        public void Pause()
        {
            throw new System.NotSupportedException();
        }

        public void Continue()
        {
            throw new System.NotSupportedException();
        }

        public void Abort()
        {
            throw new System.NotSupportedException();
        }

        #endregion
    }
}
