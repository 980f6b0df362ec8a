using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using NLog;
using Risk.Platform.DbAccess.Accessors;
using Risk.Platform.DbAccess.Connections;
using Risk.Platform.EFModel;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Calculators
{
	/// <summary>
	/// Start closes the conduit in its finally block, whatever the outcome of the run.
	/// </summary>
	internal class StructureLossCalculator : ICalculator
	{

		protected static Logger Logger = LogManager.GetLogger("StructureLossCalculator");

		/// <summary>
		/// Remaining annual aggregate deductible keyed by (agg_id, sample_id, year_num); it is
		/// filled lazily by ApplyDeductibleExcessLimit and cleared after each method phase in
		/// Start.
		/// </summary>
		private readonly Dictionary<(string, int, int), decimal> _aadYearList = new Dictionary<(string, int, int), decimal>();
		private readonly string _layerTable;
		private readonly ConduitBase _dbConnection;
		private readonly int _noYears;

		private readonly string _packName;

		private readonly Accessor _dbAccess;
		/// <summary>
		/// Within each pass Start tries the methods in this order, so a node that becomes ready in
		/// one method phase can only be picked up by a later method of the same pass or by the next
		/// pass.
		/// </summary>
		private static readonly List<string> ValidMethods = new List<string> {"*","XoL","P","SS","QS" };
		private readonly Creator _creator;
		private readonly int _structureAggregateId;

		private readonly string _unionSelect;
		/// <summary>
		/// Set only by the constructor; Start checks it first and returns an Invalid result
		/// carrying _invalidErrorInfo before touching the database.
		/// </summary>
		private readonly bool _isInvalid;
		private readonly string _invalidErrorInfo;
		/// <summary>
		/// Holds the ids of completed nodes whose outputs still feed unfinished nodes; the
		/// readiness, continuation and cleanup queries all join against it.
		/// </summary>
		private readonly string _tempAggIdTableName;
		/// <summary>
		/// Assigned inside GenerateGuTempTableSql, so it is only valid after the constructor has
		/// run to its end.
		/// </summary>
		private string _tempAggGuTableName;
		/// <summary>
		/// Assigned by GenerateLocIdSummaryTable; CreateSummaries reads it, so
		/// SetGroundUpAndRetained has to run first.
		/// </summary>
		private string locIdSummaryTableName;

		/// <summary>
		/// True when the inputs are result sets rather than child aggregates; it selects the
		/// first-pass SQL in GetNumNodesInPhase, StructureSelect and GetAggregationSql, and whether
		/// later passes still union in the child tables.
		/// </summary>
		private readonly bool _basedOnResultSets = false;
		/// <summary>
		/// Incremented by CreateIntermediateTable for each phase that has nodes, giving each
		/// intermediate table a distinct name.
		/// </summary>
		private int _phase;
		/// <summary>
		/// 100000 is used as the command timeout of the long queries and also as the size of the id
		/// window read from each intermediate table per page.
		/// </summary>
		private const int StructureQueryTimeOut = 100000;
		/// <summary>
		/// 10000 is used as the timeout for bulk copies, page reads and the node count, and as the
		/// adapter UpdateBatchSize where the conduit supports it.
		/// </summary>
		private const int StepCalculationTimeOut = 10000;

		public IProgressReporter ProgressReporter { get; set; }

		private string _status;
		private readonly string _guGenerateTempTableSql;
		private readonly string _tempAllAggOutIdsTable;
		/// <summary>
		/// Result sets gathered from this aggregate and every descendant aggregate; ground-up is
		/// rebuilt from these location-level tables.
		/// </summary>
		private List<Result> _guBaseResultTables = new List<Result>();
		private bool _includeGroundUpRetained;
		/// <summary>
		/// Maps a country code to the resolutions for which CreateSummaries builds tables.
		/// </summary>
		private Dictionary<string, List<EnumResolution>> _summariesToGenerate;

		public string Status
		{
			get
			{
				return _status;
			}
			protected set
			{
				// Assigning the same text again does not report to the ProgressReporter.
				if (_status == value)
				{
					return;
				}
				_status = value;
				ProgressReporter?.ReportStatus(_status);
			}
		}

		public StructureLossCalculator(ConduitService conduitService, StructureAggregate structureAggregate, LossCalculationSpec spec)
		{
			// The table name is checked before anything else; this early return leaves the
			// conduit, accessor and other fields unset, which Start tolerates because it returns
			// Invalid first.
			_layerTable = structureAggregate.Structure.LayerTable;
			if( string.IsNullOrWhiteSpace(_layerTable)){
				_isInvalid = true;
				_invalidErrorInfo = "There is a problem with the structure. No SQL table name assigned.";
				return;
			}
			_dbConnection = conduitService.GetConduit();
			_dbAccess = new Accessor(conduitService);
			_creator = Creator.Get(_dbConnection);
			_noYears = spec.SimulationYears;
			_includeGroundUpRetained = spec.IncludeStructureGroundupRetained;
			_summariesToGenerate = spec.SummariesToGenerate;
			_packName = structureAggregate.Structure.Name;
			_structureAggregateId = structureAggregate.Id;

			// Temporary table names carry the aggregate id, so tables of different structure
			// aggregates do not share names.
			_tempAggIdTableName = "tempAggIds_s" + _structureAggregateId;
			_tempAllAggOutIdsTable = "temp_aggOutIds_s" + _structureAggregateId;

			// An aggregate must have exactly one kind of input: result sets or child structure
			// aggregates, never neither and never both.
			if (!structureAggregate.StructureResults.Any() && !structureAggregate.StructureAggregateCollectionStructureAggregateParents.Any())
            {
				_isInvalid = true;
				_invalidErrorInfo = "No result sets or structure results included in the structure calculation.";
				return;
			}

			if (structureAggregate.StructureResults.Any() && structureAggregate.StructureAggregateCollectionStructureAggregateParents.Any())
			{
				_isInvalid = true;
				_invalidErrorInfo = "Structure calculation cannot include both result sets and structure result sets.";
				return;
			}

			if (structureAggregate.StructureResults.Any())
			{
				_basedOnResultSets = true;
				// Every result set must share the first one's simulation year count; on a mismatch
				// the calculation is flagged invalid but the input union is still built.
				var firstNoYears =  structureAggregate.StructureResults.Select(sr => sr.Result.SimulationYears).First();
				if (structureAggregate.StructureResults.Any(sp => sp.Result.SimulationYears !=firstNoYears))
				{
					_isInvalid = true;
					_invalidErrorInfo = "Not all results in the structure aggregate have the same number of simulation years.";
				}
				// Each result contributes a location-level select converted by the rates; see
				// BuildUnionSelect.
				_unionSelect = BuildUnionSelect(structureAggregate.StructureResults.Select(sr => sr.Result));
			}
			else
			{
				// Each child aggregate table is converted by this aggregate's rate for the child's
				// base currency, looked up by a scalar subquery per row, so child outputs arrive
				// in this structure's currency.
				_unionSelect = string.Join(" UNION ALL ",
					structureAggregate.StructureAggregateCollectionStructureAggregateParents
						.Select(src => "SELECT country_code, hazard_id, event_id, year_num, agg_id, gross * rate gross, groundup * rate groundup, sample_id FROM " +
								"(SELECT country_code, hazard_id, event_id, year_num, agg_id, gross, groundup, (SELECT rate FROM structure_aggregate_rates WHERE structure_aggregate_id = "+ _structureAggregateId +" AND currency = '"+ EscapeSqlLiteral(src.StructureAggregateChildNavigation.BaseCurrency)+"') rate, sample_id FROM " 
								+ src.StructureAggregateChildNavigation.TableName + " ) su "));

			}

			// Needs _layerTable and _structureAggregateId set above, and as a side effect fills
			// _guBaseResultTables and _tempAggGuTableName.
			_guGenerateTempTableSql = GenerateGuTempTableSql(structureAggregate);
		}

		private static string EscapeSqlLiteral(string value)
		{
			// Doubles single quotes so a value can be placed inside a quoted SQL literal; a null
			// value stays null.
			return value?.Replace("'", "''");
		}

		private string GenerateGuTempTableSql(StructureAggregate structureAggregate)
		{
			// Starts with this structure's own layer table; child layer tables are appended by
			// AddAllStructureTables.
			List<string> structureTables = new List<string> { _layerTable};
			AddAllStructureTables(structureAggregate, structureTables, _guBaseResultTables);
			_tempAggGuTableName = "temp_gu_agg_outIds_s" + _structureAggregateId;
			// The recursive CTE maps each output node to every location below it across all
			// collected layers: a row A<-B seeds (A,B,loc), and any row whose agg_out_id is B
			// extends it to (A, its input, its loc). For example with A<-B and B<-(null,loc 7),
			// the result keeps (A,7) and (B,7), limited to outputs of this layer and non-null
			// locations.
			string sql = " with all_structures as ( ";
			sql += "select loc_id, agg_in_id, agg_out_id from " + string.Join(" UNION ALL select loc_id, agg_in_id, agg_out_id from ", structureTables);
			sql += "), cat_struc as (\r\n                " +
			       "select cc.agg_out_id as par, cc.agg_in_id, cc.loc_id from all_structures cc\r\n            " +
			       "UNION ALL\r\n            " +
			       "select cst.par, cc.agg_in_id, cc.loc_id from all_structures cc\r\n            " +
			       "join cat_struc cst on cst.agg_in_id = cc.agg_out_id)\r\n            " +
			       "select par, loc_id\r\n            into " + _tempAggGuTableName + " from cat_struc cst\r\n            " +
			       "where par in (select agg_out_id from " + _layerTable + " ) and loc_id is not null\r\n            " +
			       "group by par, loc_id";
			return sql;
		}

		private string GenerateLocIdSummaryTable(string lossTableName)
		{
			// Only these initial aggregate ids, as returned by the accessor for this layer, get
			// location-level rows.
			var initialAggregateIdList = _dbAccess.GetInitialAggregateIdList(_layerTable);

			locIdSummaryTableName = TableNameConversions.StructureLossToSummaryTableName(lossTableName, EnumResolution.LocId);
			// Reuses the same rate-converted location union as the input of the first pass.
			string sql = "WITH gu_locs AS ( " + BuildUnionSelect(_guBaseResultTables) + " ) ";
			// Splits each node's gross across its locations in proportion to ground-up, so it
			// relies on groundup already being set on the loss rows: a node with gross 60 and
			// groundup 100 gives a location with groundup 25 a gross of 15.
			sql += " SELECT l.country_code, l.hazard_id, l.event_id, l.year_num, agg_id, g.loc_id reg_id, l.gross * g.groundup/l.groundup gross, l.groundup groundup, l.currency, l.sample_id "+
				   "INTO "+ locIdSummaryTableName + " FROM " + lossTableName +" l "+
					"JOIN gu_locs g ON l.country_code = g.country_code AND l.hazard_id = g.hazard_id AND l.event_id = g.event_id AND l.sample_id = g.sample_id "+
				    " JOIN "+_tempAggGuTableName+" t ON l.agg_id = t.par AND g.loc_id = t.loc_id "+
					" WHERE "+ " agg_id IN ('" + string.Join("','", initialAggregateIdList.Select(EscapeSqlLiteral)) + "')";

			return sql;
		}

		/// <summary>
		/// Depth-first walk of the child aggregates; result sets and layer tables are added only
		/// once, but each child is still visited through every parent that links to it.
		/// </summary>
		private static void AddAllStructureTables(StructureAggregate structureAggregate, ICollection<string> tableList, ICollection<Result> resultList)
		{
			// Member result sets 
			if (structureAggregate.StructureResults.Any())
			{
				foreach (var resultSet in structureAggregate.StructureResults)
				{
					if (!resultList.Contains(resultSet.Result))
					{
						resultList.Add(resultSet.Result);
					}
				}
			}

			// Member structure aggregates
			if (!structureAggregate.StructureAggregateCollectionStructureAggregateParents.Any())
			{
				return;
			}

			foreach (var sub in structureAggregate.StructureAggregateCollectionStructureAggregateParents)
			   {
				if (!tableList.Contains(sub.StructureAggregateChildNavigation.Structure.LayerTable))
				{
                    tableList.Add(sub.StructureAggregateChildNavigation.Structure.LayerTable);
				}
				AddAllStructureTables(sub.StructureAggregateChildNavigation, tableList, resultList);
            }
		}

		private string BuildUnionSelect(IEnumerable<Result> resultList)
		{
			// Evaluated lazily: Min below runs one sample count per result against its
			// all-resolution summary table.
			var minRows = resultList.Select(r => _dbAccess.GetNumSampleInLossTable(TableNameConversions.LossToSummaryTableName(r.LossTableName, EnumResolution.All)));
			// All results are cut to the smallest sample count so their unions cover the same
			// samples; counts of 10 and 4 give samples 1 to 4, and a smallest count of 0 is raised
			// to 1.
			var minMaxSamples = Math.Max(1,minRows.Min());
			return string.Join(" UNION ALL ",
				resultList.Select(sr => GetResultSelect(sr.CountryCode, (EnumPeril)sr.HazardId,
				                    TableNameConversions.LossToSummaryTableName(sr.LossTableName, EnumResolution.LocId), minMaxSamples)));

		}

		private string BuildUnionSelectExposure(IEnumerable<Result> resultList, string countryCode)
		{
			// Exposure tables shared by several portfolios appear only once in the union.
			var expTables = resultList.Select(sr => sr.Portfolio.ExposureTableName).Distinct().ToList();
			return string.Join(" UNION ALL ",
				expTables.Select(table_name => "SELECT loc_id, best_res, country_code, state, zone_type, zone_id, catchment_type, " +
												 "lrg_type, lrg_id, med_type, med_id, fine_type, fine_id, lob_id " +
												 "FROM " + table_name + " WHERE country_code = '" + EscapeSqlLiteral(countryCode) + "'"));

		}

		private string GetResultSelect(string countryCode, EnumPeril peril, string lossSummaryTableName, int maxSample)
		{
			// Country and hazard come from the result, not the table, and reg_id is renamed
			// loc_id; the join on structure_aggregate_rates converts gross and groundup from the
			// table's currency to this aggregate's currency.
			return "SELECT '" + EscapeSqlLiteral(countryCode) + "' AS country_code, " + (int) peril
					+ " AS hazard_id, event_id, year_num, reg_id loc_id,  gross*rate gross,  groundup*rate groundup, sample_id FROM "
					+ lossSummaryTableName + " l "+
					"JOIN structure_aggregate_rates c ON l.currency = c.currency " +
					"WHERE c.structure_aggregate_id = "+_structureAggregateId +
				   " AND sample_id BETWEEN 1 and " + maxSample;
		}

		public CalculationCompleteOutput Start(CancellationToken cancelToken)
		{
			string lossTableName = null;
			var watch = new Stopwatch();
			watch.Start();
			try
			{

				if (_isInvalid)
				{
					return new CalculationCompleteOutput
					{
						CompletionStatus = EnumCalculationResult.Invalid,
						ErrorInfo = _invalidErrorInfo

					};
				}
     
				// Checked once before any table is created, so an early cancel leaves nothing to
				// clean up.
				cancelToken.ThrowIfCancellationRequested();

				var startTime = DateTime.Now;

				// These three tables must exist before the loop: the loop's queries read the
				// all-out-nodes table, write into the loss table and join the completed-nodes
				// table.
				CreateAllOutNodesTable();

				lossTableName = _dbAccess.CreateStructureEventTable( _structureAggregateId);

				CreateTempAggIdTable();

				// Used only as the denominator of the progress figures.
				var totalAggregationNodes = GetTotalAggregationNodes();

				// The adapter is only used to read the loss table's schema, so rows built in
				// memory have matching columns for the bulk copy.
				var lossTableSelectAdapter = _dbConnection.GetSelectAdapter( "SELECT * FROM " + lossTableName );

                using (var lossRowsTable = new DataTable())
				{
                    lossTableSelectAdapter.FillSchema(lossRowsTable, SchemaType.Mapped);
                    if( _dbConnection.CanAddBatchSize()){
						lossTableSelectAdapter.UpdateBatchSize = StepCalculationTimeOut;
                    }
                    var numCompleted = 0;

                    ProgressReporter.ReportProgress(0);
                    // The first pass always runs; later passes continue while
                    // HasStructuresToAccumulate finds a completed node that still feeds another
                    // layer row.
                    for (var firstTime = true; HasStructuresToAccumulate(firstTime); firstTime = false)
					{
						// Records, per method, whether the pass found any ready node, for the
						// empty-pass check below.
						List<bool> loopList = new List<bool>();
						foreach (var method in ValidMethods)
						{

							var aggSql = GetAggregationSql(firstTime, lossTableName, method);

							Status = "Creating intermediate aggregates - phase " + _phase + "...";

							Status = "Processing aggregates - phase " + _phase + "...";

							var startRecord = 0;

							// The count uses the same node selection as GetAggregationSql, so zero
							// means that method has nothing ready in this pass.
							int noRows = GetNumNodesInPhase(firstTime, method);
							loopList.Add(noRows>0);
							if (noRows > 0)
							{
								//Create temp table
								string intermediateTableName = CreateIntermediateTable(aggSql);

								// Ids are 1..n from the identity column, so the maximum id is the
								// row count; 0 skips the paging loop.
								var maxRows = GetMaxRows(intermediateTableName);

								// Pages through the intermediate table in windows of
								// StructureQueryTimeOut ids, writing and clearing the in-memory
								// rows after each window to bound memory.
								while (startRecord < maxRows)
								{
									var structureRows = GetStructureRows(intermediateTableName, startRecord, StructureQueryTimeOut);

									foreach (var aggregate in structureRows.Select())
									{
										// Rows in a window share _aadYearList, so the annual
										// aggregate deductible of a node's year is consumed in the
										// order its rows are read.
										ApplyShareDeductibleAndLimit(aggregate, lossRowsTable);
									}

									Status = "Flushing aggregates to database - phase " + _phase + "...";

									FlushRowsToDatabase(lossRowsTable, lossTableName);

									// Clearing after the flush stops rows from being copied again
									// with the next window.
									lossRowsTable.Clear();

									startRecord += StructureQueryTimeOut;

									// Reports up to 90 percent from completed nodes plus the
									// fraction of this phase read so far; with 10 nodes in total,
									// 4 completed, 2 in this phase and 100000 of 250000 rows read,
									// it reports 90 * (4 + 0.8) / 10 = 43.
									ProgressReporter.ReportProgress( (int)(90.0 * (numCompleted + (Math.Min(startRecord,maxRows) * 1.0 * noRows / maxRows)) / totalAggregationNodes));

									cancelToken.ThrowIfCancellationRequested();
								}

								// Each phase gets its own intermediate table, which is no longer
								// needed once all its pages are flushed.
								DropTempTable(intermediateTableName);
								Status = "Updating completed nodes - phase " + _phase + "...";

								// Marking the phase's nodes complete only after all their rows are
								// written lets later phases and passes read those rows as inputs.
								InsertCompletedNodes(firstTime, method);
								
								numCompleted += noRows;

								ProgressReporter.ReportProgress(90 * numCompleted / totalAggregationNodes);

								// A node is processed entirely within one phase, so its AAD
								// remainders are not needed afterwards.
								_aadYearList.Clear();
							}
						}

						// A pass in which no method finds ready nodes would repeat forever, so the
						// run logs the unresolved links, removes its tables and returns an error.
						if (loopList.All(p => p == false))  {
							Logger.Error("Empty calculation loop detected");
							Logger.Error("Problem Node list:" + NoCalcNodeList());
							if (lossTableName != null)
							{
								_dbAccess.DeleteStructureAggregateTables(lossTableName);
							}
							DropTempTable(_tempAggIdTableName);
							DeleteAllOutNodesTable();
							return new CalculationCompleteOutput
							{
								CompletionStatus = EnumCalculationResult.GeneralException,
								ErrorInfo = "Empty calculation loop detected",

							};
						}
						// Prunes inputs of completed nodes from the completed-nodes table before
						// the next pass checks what is left.
						DeleteProcessedNodes();
					}
				}

				watch.Stop();
				Logger.Info("Main structure calc done in " + watch.Elapsed);

				//Drop temporary transaction helper table
				DropTempTable(_tempAggIdTableName);

				DeleteAllOutNodesTable();

				// The last 10 percent covers ground-up, summaries and finalisation.
				ProgressReporter.ReportProgress(95); 
				List<AvailableTableInfo> summariesGenerated = null;
				if (_includeGroundUpRetained) 
				{
					// Must run before CreateSummaries, which reads the location summary table that
					// SetGroundUpAndRetained creates.
					SetGroundUpAndRetained(lossTableName);
					summariesGenerated = CreateSummaries(lossTableName);
					// Only created when ground-up is requested, so it is only dropped here.
					DropTempTable(_tempAggGuTableName);
				}

				Status = "Finalising...";

				ProgressReporter.ReportProgress(100);

				// The output reports the reinsurance form of the loss table name, derived by
				// TableNameConversions.
				_dbAccess.FinaliseReinsuranceEventLossTables(lossTableName);
				return new CalculationCompleteOutput
				{
					PerilType = EnumPeril.Structure,
					SimulationYears = _noYears,
					LossTableName = TableNameConversions.StructureToReinsuranceTableName(lossTableName),
					CalculationDuration = DateTime.Now.Subtract(startTime),
					CompletionStatus = EnumCalculationResult.Success,
					ModelVersionInfo = "Structure Loss Calculator version 1.0",
					OriginatingTreeItemName = _packName,
					IncludedStructureGroundupRetained = _includeGroundUpRetained,
					SummariesInfo = summariesGenerated
				};

			}
			catch (DbException ex)
			{
				Logger.Error(ex, "StructureLossCalculator Database Exception");
				Status = "StructureLossCalculator Database Exception " + ex.Message;

				// lossTableName stays null until the loss table is created, so failures before
				// that have no loss tables to delete.
				if (lossTableName != null)
				{
					_dbAccess.DeleteStructureAggregateTables(lossTableName);
				}

				return new CalculationCompleteOutput
				{
					CompletionStatus = EnumCalculationResult.DatabaseException,
					ErrorInfo = Status
				};
			}
			catch (Exception ex)
			{
				if (lossTableName != null)
				{
					_dbAccess.DeleteStructureAggregateTables(lossTableName);
				}

				// Cancellation arrives as OperationCanceledException from
				// ThrowIfCancellationRequested and is reported as Cancelled, with the message
				// appended to the current status rather than replacing it.
				if (ex is OperationCanceledException)
				{
					Status += "Cancel " + ex.Message;
					return new CalculationCompleteOutput
					{
						CompletionStatus = EnumCalculationResult.Cancelled,
						ErrorInfo = Status
					};
				}

				Logger.Error(ex, "StructureLossCalculator Calculation Exception");
				Status = "StructureLossCalculator Calculation Exception " + ex.Message;

				return new CalculationCompleteOutput
				{
					CompletionStatus = EnumCalculationResult.GeneralException,
					ErrorInfo = Status
				};
			}
			finally
			{
				// The null check covers the invalid path where the constructor never obtained a
				// conduit.
				_dbConnection?.Close();
			}
		}

		private List<AvailableTableInfo >CreateSummaries(string lossTableName)
		{
			// All summary tables are created in one transaction, so a failure for any country or
			// resolution rolls back all of them before the exception is rethrown.
			var transaction = _dbConnection.GetTransaction();
			var availableTableInfos = new List<AvailableTableInfo>();
			var summaryFunc =  _creator.GetStructureResultSummaryFunc();
            try
            {
				foreach (var countryCode in _summariesToGenerate.Keys)
                {
					// Exposure rows are filtered per country, so each country's summaries see only
					// its own locations.
					var unionSqlSelectExposure = BuildUnionSelectExposure(_guBaseResultTables, countryCode);
					foreach (var resolutionToSummarise in _summariesToGenerate[countryCode]){
						_creator.CreateSummaryTable(transaction, locIdSummaryTableName, unionSqlSelectExposure, resolutionToSummarise, countryCode, summaryFunc);
                    }
					
                }
				transaction.Commit();
            }
			catch (Exception e)
			{
				Logger.Error(e, "Problem generating Summary Tables");
				transaction.Rollback();
				availableTableInfos.Clear();
				throw;
			}
			// The location-level table comes first, followed by one entry per distinct resolution
			// across all countries.
			availableTableInfos.Add(Accessor.LossTableSummaryInfo(EnumResolution.LocId, TableNameConversions.StructureLossToSummaryTableName(lossTableName, EnumResolution.LocId), _dbConnection));

			var resolutionsToSummarise = _summariesToGenerate.SelectMany( x => x.Value).Distinct();
			availableTableInfos.AddRange(resolutionsToSummarise.Select(resolutionToSummarise => Accessor.LossTableSummaryInfo(resolutionToSummarise, TableNameConversions.StructureLossToSummaryTableName(lossTableName, resolutionToSummarise), _dbConnection)));

			return availableTableInfos;
        }

		private string BuildGroundUpCalculator(string lossTableName)
		{
			// Creates the node-to-location table that both the ground-up update and
			// GenerateLocIdSummaryTable join against.
			using (var command = _dbConnection.GetCommand(_guGenerateTempTableSql))
			{
				command.CommandTimeout = StructureQueryTimeOut;
				command.ExecuteNonQuery();
			}
			// Sums location ground-up per output node, event, year and sample; retained is
			// ground-up minus gross, floored at 0, so groundup 100 and gross 70 give retained 30,
			// and gross 120 gives 0.
			var guSql = "WITH gu_locs AS ( " + BuildUnionSelect(_guBaseResultTables) +" ), ";
            guSql += " gu_aggs AS ( " +
			       "SELECT SUM(groundup) groundup, country_code, hazard_id, event_id, year_num, par agg_out_id, sample_id " +
			       "FROM gu_locs " +
			       "JOIN "+ _tempAggGuTableName + " agn ON gu_locs.loc_id = agn.loc_id " +
			       "GROUP BY country_code, hazard_id, event_id, year_num, par, sample_id) \r\n " +
			       "UPDATE l\r\n " +
			       "SET l.groundup = gu_aggs.groundup, l.retained = CASE WHEN gu_aggs.groundup - l.gross > 0 THEN  gu_aggs.groundup - l.gross ELSE 0 END " +
			       "FROM "+ lossTableName + " l " +
			       "JOIN gu_aggs  on l.country_code = gu_aggs.country_code AND l.hazard_id = gu_aggs.hazard_id AND l.event_id = gu_aggs.event_id AND l.agg_id = gu_aggs.agg_out_id AND l.sample_id = gu_aggs.sample_id ";

			return guSql;
		}

		private void SetGroundUpAndRetained(string lossTableName)
		{

			Status = "Setting Ground-Up and Retained...";
			// The update has to finish before the location summary is built, because that summary
			// divides by the node groundup it sets.
			var guSql = BuildGroundUpCalculator(lossTableName);
       
            using (var command = _dbConnection.GetCommand(guSql))
            {
				command.CommandTimeout = StructureQueryTimeOut;
				command.ExecuteNonQuery();
            }

			var regSql = GenerateLocIdSummaryTable(lossTableName);
			using (var command = _dbConnection.GetCommand(regSql))
			{
				command.CommandTimeout = StructureQueryTimeOut;
				command.ExecuteNonQuery();
			}
		}

		private int GetMaxRows(string intermediateTableName)
		{

			// SELECT MAX returns NULL on an empty table, which is mapped to 0.
			var sql = "select max(id) from " + intermediateTableName;
			object o;
			using (var command = _dbConnection.GetCommand(sql))
			{
				command.CommandTimeout = StructureQueryTimeOut;
				o = command.ExecuteScalar();
			}

			if (o == DBNull.Value)
			{
				return 0;
			}

			return Convert.ToInt32(o);

		}

		private string CreateIntermediateTable(string sql)
		{
			// The phase is incremented before naming, so every call creates a new table name.
			_phase++;
			var tableName = "st_cal_temp_s" + _structureAggregateId + "_ph" + _phase;
			// SELECT IDENTITY INTO numbers the aggregated rows 1..n so GetStructureRows can read
			// them in id windows.
			var preamble = "SELECT IDENTITY(INT, 1,1) AS id, country_code, hazard_id, event_id, year_num, sample_id,  " +
								"agg_id,  gross,  groundup, share, "+
								"deductible,  percent_deductible,  limit,  excess, max_deductible, min_deductible, franchise,  method, filter, filter_type, aad INTO dbo." + tableName + " FROM (";

			sql = preamble + sql + ") g ";

			using (var command = _dbConnection.GetCommand(sql))
			{
				command.CommandTimeout = StructureQueryTimeOut;
				command.ExecuteNonQuery();
			}
			// The clustered key on id keeps each range read by GetStructureRows an index seek.
			var alterTable = " ALTER TABLE dbo." + tableName + " ADD CONSTRAINT PK_" + tableName + " PRIMARY KEY CLUSTERED (id)";
			using (var command = _dbConnection.GetCommand(alterTable))
			{
				command.CommandTimeout = StructureQueryTimeOut;
				command.ExecuteNonQuery();
			}
			return tableName;
		}

		/// <summary>
		///     Applies share, deductible and limit to gross loss
		/// </summary>
		/// <param name="aggregate"></param>
		/// <param name="dtbLoss"></param>
		private void ApplyShareDeductibleAndLimit(DataRow aggregate, DataTable dtbLoss)
		{
			// Null terms fall back to the default declared for that column in ColumnStore.
			var share = ConvertColumn(aggregate, "share");
			var absoluteDeductible = ConvertColumn(aggregate, "deductible");
			var percentDeductible = ConvertColumn(aggregate, "percent_deductible");
			var limit = ConvertColumn(aggregate, "limit");
			var excess = ConvertColumn(aggregate, "excess");
			var maxDeductible = ConvertColumn(aggregate, "max_deductible");
			var minDeductible = ConvertColumn(aggregate, "min_deductible");
			var franchise = ConvertColumn(aggregate, "franchise");
			var method = Convert.ToString(aggregate["method"]);
			var aad = ConvertColumn(aggregate, "aad");
			var yearNum = Convert.ToInt32(aggregate["year_num"]);
			var sampleId = Convert.ToInt32(aggregate["sample_id"]);
			var loss = Convert.ToDecimal(aggregate["gross"]);
			var filter = PerilHelper.TwoLetterCodeAsEnumPeril(Convert.ToString(aggregate["filter"]));
			var filterType = Convert.ToString(aggregate["filter_type"]);
			var aggPeril = (EnumPeril)Convert.ToInt32(aggregate["hazard_id"]);
			// Terms are applied when there is no peril filter or the filter matches the row's
			// hazard; an EXC filter type zeroes losses whose hazard differs from the filter.
			var filterSame = (filter == EnumPeril.Undefined) || ( filter == aggPeril);
			var notFilterSame = (filterType == "EXC") && !(filter == aggPeril);
			switch (method)
			{
				// For "*" only the share is applied.
				case "*":
					loss *= share;
					break;

				case "QS":
					//Can limit for QuotaShare
					if (loss > limit)
					{
						// Share was already applied per input in the aggregation SQL, so only the
						// limit is applied here.
						loss = limit;
					}
					break;
				// XoL and P share one path: layer terms, then the filter, then the share.
				case "XoL":
				case "P":
					if (filterSame)
					{
						loss = ApplyDeductibleExcessLimit(loss, absoluteDeductible, percentDeductible, excess, limit, maxDeductible,
														  minDeductible,
														  franchise, aad, (Convert.ToString(aggregate["agg_id"]), sampleId, yearNum));
					}
					if (notFilterSame)
					{
						loss = 0;
					}
					loss *= share;

					break;
			}

			// Negative results from the terms are floored at 0.
			if (loss <= 0)
			{
				loss = 0;
			}

			// Only key columns and gross are set on the written row; groundup and retained are
			// filled later by SetGroundUpAndRetained when requested.
			var row = dtbLoss.NewRow();
			row["country_code"] = aggregate["country_code"];
			row["hazard_id"] = aggregate["hazard_id"];
			row["event_id"] = aggregate["event_id"];
			row["year_num"] = aggregate["year_num"];
			row["sample_id"] = aggregate["sample_id"];
			row["agg_id"] = aggregate["agg_id"];
			row["gross"] = loss;

			dtbLoss.Rows.Add(row);
		}

		private static decimal ConvertColumn(DataRow dtr, string columnKey)
		{
			if (!dtr[columnKey].Equals(DBNull.Value))
			{
				return Convert.ToDecimal(dtr[columnKey]);
			}
			// Single requires exactly one matching column definition and throws otherwise.
			return  ColumnStore.StructureColumns.Single(oc => oc.ColumnId == columnKey).InputFormat.DefaultDecimal;
		}

		private decimal ApplyDeductibleExcessLimit(decimal loss, decimal absoluteDeductible, decimal percentDeductible, decimal excess, decimal limit,
											   decimal maxDeductible, decimal minDeductible, decimal franchise, decimal aad, (string, int, int) aadKey)
		{

			if (franchise > 0)
			{
				// A positive franchise is all or nothing: the full loss passes when it exceeds the
				// franchise and 0 otherwise, and no deductible, excess, limit or AAD is applied.
				return loss > franchise ? loss : 0;
			}

			//Can have a combination of minDeductible, maxDeductible and percentDeductible
			var minMaxDeductible = absoluteDeductible;
			// An absolute deductible wins; otherwise the percentage deductible is bounded, e.g.
			// loss 1000, 10 percent, max 80, min 20 gives min(100, 80) = 80, then max(20, 80) =
			// 80.
			if( absoluteDeductible <= 0){
				minMaxDeductible = Math.Max(minDeductible, Math.Min(percentDeductible * loss, maxDeductible));
			}

			var lessDeductible = loss - minMaxDeductible;

			decimal postDeductibleLimitLoss;
			// Limit is the upper point of the layer measured from zero, not its width: loss 1000,
			// deductible 100 gives 900; with excess 200 and limit 500 the result is 500 - 200 =
			// 300, and with limit 1500 it is 900 - 200 = 700.
			if( lessDeductible - excess < 0){
				postDeductibleLimitLoss = 0;
			}
			else if (limit - excess < 0)
			{
				postDeductibleLimitLoss = 0;
			}
			else if (lessDeductible > limit)
			{
				postDeductibleLimitLoss = limit - excess;
			}
			else
			{
				postDeductibleLimitLoss = lessDeductible - excess;
			}


			// Without an AAD the per-event layer loss is final.
			if (aad <= 0)
			{
				return postDeductibleLimitLoss;
			}

			// The first event for a node, sample and year starts from the full AAD.
			if (!_aadYearList.ContainsKey(aadKey))
			{
				_aadYearList.Add(aadKey, aad);
			}

			// The remainder absorbs loss until it reaches 0: with AAD 500, an event of 300 leaves
			// 200 and pays 0, and a next event of 400 leaves 0 and pays 200.
			var newAggregateAggXsLossRemainder = Math.Max(0, _aadYearList[aadKey] - postDeductibleLimitLoss);

			postDeductibleLimitLoss -= Math.Max(0, _aadYearList[aadKey] - newAggregateAggXsLossRemainder);

			_aadYearList[aadKey] = newAggregateAggXsLossRemainder;

			return postDeductibleLimitLoss;
		}

		protected void FlushRowsToDatabase(DataTable dataTable, string destTableName)
		{
			// The bulk copier is only available on SqlServerConduit, so any other conduit type
			// fails this cast.
			using (var copyData = ((SqlServerConduit)_dbConnection).GetBulkCopier())
			{
				copyData.BulkCopyTimeout = StepCalculationTimeOut;
				copyData.DestinationTableName = destTableName;
				copyData.WriteToServer(dataTable);
				copyData.Close();
			}
		}

		private void DropTempTable(string tableName)
		{
			var dropTempTableChr = _dbConnection.DropTableSql(tableName);

			using (var dropTempTable = _dbConnection.GetCommand(dropTempTableChr))
			{
				dropTempTable.ExecuteNonQuery();
			}
		}

		/// <summary>
		///     Update nodes that have been processed to appear in next round until
		///     there are no active rows in the aggregate layer
		/// </summary>
		private void DeleteProcessedNodes()
		{
			// Removes the inputs of completed nodes, leaving only completed nodes whose own
			// outputs are still pending; once top-level nodes complete, nothing feeds anything and
			// the pass loop ends.
			var deleteDone = "DELETE from dbo." + _tempAggIdTableName + " where agg_id in (select agg_in_id agg_id from " + _layerTable
							 + " l join " + _tempAggIdTableName + " t on t.agg_id = l.agg_out_id where agg_in_id is not null)";

			using (var deleteCommand = _dbConnection.GetCommand(deleteDone))
			{
				deleteCommand.ExecuteNonQuery();
			}
		}

		/// <summary>
		///     If we are doing multi-structure aggregation then we keep track of the
		///     completed agg_ids
		/// </summary>
		private void CreateTempAggIdTable()
		{
			// The primary key rejects a second insert of the same agg_id, and ids are limited to
			// 100 characters.
			var preamble = "CREATE TABLE dbo." + _tempAggIdTableName + " ( agg_id VARCHAR(100) NOT NULL PRIMARY KEY (agg_id)) ; ";

			using (var tempTableCommand = _dbConnection.GetCommand(preamble))
			{
				tempTableCommand.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Get a count of the agg nodes we will process before finishing the calculation
		/// This is so we can tell the user how far through processing we are
		/// </summary>
		/// <returns></returns>
		private int GetTotalAggregationNodes(){

			// Counts distinct output nodes of this layer only, which matches the node counts
			// summed into numCompleted.
			var totalSql = "select count(distinct agg_out_id) from " + _layerTable;
			var getCount = _dbConnection.GetCommand(totalSql);
			getCount.CommandTimeout = StepCalculationTimeOut;
			var result = getCount.ExecuteScalar();
			if( result == null){
				return 0;
			}
			return Convert.ToInt32(result);
		}

		/// <summary>
		/// Create table for all agg out ids in the layer as it is the same all the time 
		/// Makes query for calc out nodes much faster
		/// </summary>
		private void CreateAllOutNodesTable(){
			// SELECT INTO creates the table, so it must not already exist.
			var createTheSql =
				"select distinct agg_out_id into " + _tempAllAggOutIdsTable + " from " + _layerTable;

			using (var tempTableCommand = _dbConnection.GetCommand(createTheSql))
			{
				tempTableCommand.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Drop the agg out table 
		/// </summary>
		private void DeleteAllOutNodesTable(){
			var dropSql = "drop table " + _tempAllAggOutIdsTable;
            using (var tempTableCommand = _dbConnection.GetCommand(dropSql))
            {
                tempTableCommand.ExecuteNonQuery();
            }
		}

		/// <summary>
		///     Return true if further aggregation is required
		/// </summary>
		/// <param name="doingFirstLocAccumulation"></param>
		/// <returns></returns>
		private bool HasStructuresToAccumulate(bool doingFirstLocAccumulation)
		{
			if (doingFirstLocAccumulation) //Do the first accumulation, even there are no structures in intermediate level
			{
				return true;
			}

			// Counts layer rows whose input is a completed node, meaning some output is still
			// waiting to be computed.
			var sql = "select count(*) from " + _layerTable + " l join " + _tempAggIdTableName + " t on l.agg_in_id = t.agg_id";

			var recordsLeftCommand = _dbConnection.GetCommand(sql);
			var recordsLeft = recordsLeftCommand.ExecuteScalar();

			return recordsLeft != null && Convert.ToInt32(recordsLeft) > 0;
		}

		private string NoCalcNodeList()
		{
			// Used only for the error log of an empty pass; the ids are joined with ", " and the
			// trailing separator is trimmed.
			var sql = "select agg_id from " + _layerTable + " l join " + _tempAggIdTableName + " t on l.agg_in_id = t.agg_id";
			var list = string.Empty;
			using (var command = _dbConnection.GetCommand(sql))
			{
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						list = list + Convert.ToString(reader["agg_id"]) + ", ";
					}
				}
			}
			if (list.Length > 0)
			{
				list = list.Substring(0, list.Length - 2);
			}

			return list;
		}

		private int GetNumNodesInPhase(bool doingFirstLocAccumulation, string method)
		{
			string sql;
			// First pass on result sets: nodes fed directly by locations, which have no agg_in_id.
			if (doingFirstLocAccumulation && _basedOnResultSets)
			{
				sql = " select count(distinct agg_out_id) from " + _layerTable +
					  " where agg_in_id is null and method = '"+method+"' ";

			}
			else if (doingFirstLocAccumulation && !_basedOnResultSets)
			{
                // First pass on child aggregates: nodes whose inputs are not outputs within this
                // layer, so they come from child aggregate tables.
                sql = " select count(distinct agg_out_id) from " + _layerTable +
                      " where agg_in_id is not null " +
                      "and agg_in_id not in (select agg_out_id from " + _layerTable + ") and method = '" + method + "' ";
            }
			else{
				// Later passes count nodes whose inputs are all complete, using
				// SelectOutNodesToDo.
				sql = "select count(*) from (" + SelectOutNodesToDo(method) + ") g";
			}

			var command = _dbConnection.GetCommand(sql);
			command.CommandTimeout = StructureQueryTimeOut;

			return Convert.ToInt32(command.ExecuteScalar());
		}

		private void InsertCompletedNodes(bool doingFirstAccumulation, string method)
		{
			// Uses the same node selection as the phase just processed, so exactly the nodes that
			// were aggregated get marked complete.
			string sql = " insert into " + _tempAggIdTableName + " select distinct agg_out_id from ( " +
						 StructureSelect(doingFirstAccumulation,  method) + " ) i";

			using (var command = _dbConnection.GetCommand(sql))
			{
				command.CommandTimeout = StructureQueryTimeOut;
				command.ExecuteNonQuery();
			}
		}

		private string GetAggregationSql(bool doingFirstLocAccumulation, string lossTableName, string method)
		{
			var aggSql = " SELECT country_code, hazard_id, event_id, year_num, sample_id, agg_out_id agg_id, ";
			// XoL, P and "*" sum raw gross and apply their terms per row in
			// ApplyShareDeductibleAndLimit; SS caps each input's shared gross at the limit before
			// summing, and QS sums shared gross.
			if (method == "XoL" || method == "P" || method == "*")
			{
				aggSql += "SUM(gross) gross, ";
			}
			else if (method == "SS")
			{
				aggSql += "SUM(CASE when gross * share > limit THEN limit ELSE gross * share END) gross, ";
			}
			else if (method == "QS")
			{
				aggSql += "SUM(gross * share) gross, ";
			}
			// Money terms are multiplied by the rate for the structure row's currency; when a node
			// has several rows, the smallest limits, excesses and AAD and the largest deductibles
			// are used.
			aggSql+= "SUM(groundup) groundup, MIN(share) share, MAX(deductible * rate) deductible, MAX(percent_deductible) percent_deductible, MIN(limit * rate) limit, MIN(excess * rate) excess, MIN(max_deductible * rate) max_deductible, MIN(min_deductible * rate) min_deductible, MIN(franchise * rate) franchise, " +
                    "MAX(method) method, MAX(filter) filter, MAX(filter_type) filter_type, " +
                    "MIN(aad * rate) aad "+
				   "FROM ";

			if (doingFirstLocAccumulation && _basedOnResultSets)
			{
				// First pass on result sets joins location losses to the structure rows by loc_id.
				aggSql += "( " +_unionSelect+ " ) u ";
				aggSql += "JOIN ( " + StructureSelect(doingFirstLocAccumulation, method) + " ) s ON u.loc_id = s.loc_id ";
			}
			else if (doingFirstLocAccumulation && !_basedOnResultSets)
			{
                aggSql += "( " + _unionSelect + " ) u ";
                // First pass on child aggregates joins child outputs to the rows that take them as
                // inputs.
                aggSql += "JOIN ( " + StructureSelect(doingFirstLocAccumulation, method) + " ) s ON u.agg_id = s.agg_in_id ";
            }
			else{
				// Later passes read inputs from rows already written to this loss table, and for
				// child-based structures also from the child tables, since a node can mix both
				// kinds of input.
				aggSql += "( SELECT country_code, hazard_id, event_id, year_num, agg_id, gross, groundup, sample_id FROM " + lossTableName;
				if (!_basedOnResultSets)
                {
					aggSql += " UNION ALL " + _unionSelect;
                }

				aggSql += " ) u ";
				aggSql += " JOIN ( " + StructureSelect(doingFirstLocAccumulation, method) + " ) s ON u.agg_id = s.agg_in_id ";
            }

            // Rows whose currency has no rate for this aggregate are dropped by this inner join.
            aggSql += " JOIN structure_aggregate_rates c ON s.currency = c.currency where c.structure_aggregate_id = "+_structureAggregateId;
			
			// Grouping by agg_out_id sums all inputs of a node into one row per event, year and
			// sample.
			aggSql += " GROUP BY country_code, hazard_id, event_id, year_num, agg_out_id, sample_id ";
			return aggSql;
		}

		/// <summary>
		///     If first time then all top level structures, otherwise executed nodes that
		///     have links with unexecuted nodes
		/// </summary>
		/// <param name="doingFirstAccumulation"></param>
		/// <param name="method"></param>
		/// <returns></returns>
		private string StructureSelect(bool doingFirstAccumulation, string method)
		{
			if (doingFirstAccumulation && _basedOnResultSets)
			{
				return " SELECT * FROM " + _layerTable + " WHERE agg_in_id IS NULL AND method = '"+method+"' ";
			}
			if (doingFirstAccumulation && !_basedOnResultSets)
			{
                // Same node set as the first-pass count in GetNumNodesInPhase, read against the
                // precomputed all-out-nodes table.
                return " SELECT * FROM " + _layerTable + " WHERE agg_in_id IS NOT NULL AND agg_in_id NOT IN (SELECT agg_out_id FROM " + _tempAllAggOutIdsTable + ") AND method = '" + method + "' ";
            }
			return "SELECT * FROM " + _layerTable + " WHERE agg_out_id IN (" + SelectOutNodesToDo(method) + ") ";
		}

		/// <summary>
		/// Returns SQL of agg ids that have calculated all inputs and this phase of the calc to be executed
		/// </summary>
		/// <param name="method"></param>
		/// <returns></returns>
		private string SelectOutNodesToDo(string method){
			// A node is ready when its total number of input links equals its number of completed
			// input links for this method: with inputs A, B and C and only A and B complete, 3
			// against 2 keeps it waiting.
			return "select a.agg_out_id from" + 
				"	(select agg_out_id, count(agg_in_id) in_links from "+_layerTable+" group by agg_out_id ) a join " + 
				"	(select agg_out_id, count(agg_in_id) in_links from "+_layerTable+" l join "+_tempAggIdTableName+" t on l.agg_in_id = t.agg_id where l.method = '"+method+"' group by agg_out_id) b on a.agg_out_id = b.agg_out_id and a.in_links = b.in_links";
		}

		private DataTable GetStructureRows(string tableName, int startRecord, int maxRecords)
		{
			// Reads ids in (startRecord, startRecord + maxRecords] and skips rows with no positive
			// gross, so those produce no output rows.
			var getRows = "select * from " + tableName + " where id > " + startRecord + " and id <= " + (startRecord + maxRecords) + " and gross > 0";
			var aggregateRowsCommand = _dbConnection.GetCommand(getRows);
			var selectAdapter = _dbConnection.GetSelectAdapter(aggregateRowsCommand);
			var aggregateRowsTable = new DataTable();
            aggregateRowsCommand.CommandText = getRows;
			aggregateRowsCommand.CommandTimeout = StepCalculationTimeOut;
			selectAdapter.SelectCommand = aggregateRowsCommand;
			selectAdapter.Fill(aggregateRowsTable);
			return aggregateRowsTable;
		}

		public void Pause()
		{
			throw new NotImplementedException();
		}

		public void Continue()
		{
			throw new NotImplementedException();
		}

		public void Abort()
		{
			throw new NotImplementedException();
		}
	}
}
