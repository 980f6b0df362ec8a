/*
 * Deletes the database tables named by a DeleteJobSpec, choosing the Accessor call or pair of
 * calls from its table type. Any failure is logged and then rethrown to the caller.
 */
using System;
using NLog;
using Risk.Platform.DbAccess.Accessors;
using Risk.Platform.DbAccess.Connections;

namespace Risk.Platform.DbAccess
{
    internal class Deleter
    {
        public Deleter(ConduitService conduitService)
        {
            _dbAccessor = new Accessor(conduitService);
        }
        protected static Logger Logger = LogManager.GetLogger("Deleter");
        private readonly Accessor _dbAccessor;
        /// <summary>
        /// Only TableType, TableName and SummariesToDelete are read, and SummariesToDelete matters
        /// only for result and structure-aggregate tables.
        /// </summary>
        public void Purge(DeleteJobSpec job)
        {
            try
            {
                switch (job.TableType)
                {
                    case EnumDerivativeTableType.AggregateTables:
                        _dbAccessor.DeleteAggregateResults(job.TableName);
                        break;
                    case EnumDerivativeTableType.ResultTables:
                        _dbAccessor.DeleteUniDerivedResultTables(job.TableName, job.SummariesToDelete);
                        // Runs after the derived results are deleted, for the same table name.
                        _dbAccessor.CleanupAnyPartialTables(job.TableName);
                        break;
                    case EnumDerivativeTableType.ResultAvailableTable:
                        _dbAccessor.DeleteAvailableResultTable(job.TableName);
                        break;
                    case EnumDerivativeTableType.PortfolioTables:
                        _dbAccessor.DeleteUniPortfolioTables(job.TableName);
                        break;
                    case EnumDerivativeTableType.StructureTables:
                        _dbAccessor.DeleteStructureTables(job.TableName);
                        break;
                    case EnumDerivativeTableType.StructureAggregateTables:
                        _dbAccessor.DeleteStructureDerivedResultTables(job.TableName, job.SummariesToDelete);
                        // Derived results are deleted before the aggregate tables themselves.
                        _dbAccessor.DeleteStructureAggregateTables(job.TableName);
                        break;
                    default:
                        // An unlisted table type throws here, and the catch below logs and
                        // rethrows it like any accessor error.
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorException("Problem deleting tables : ", ex);
                // A bare throw rethrows the original exception with its stack trace after logging,
                // so callers still see the failure.
                throw;
            }
        }
    }

}
