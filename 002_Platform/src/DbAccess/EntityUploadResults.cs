/*
 * Return types for structure and structure-aggregate creation, each pairing the created EFModel
 * entity with a progress reporter.
 */
using Risk.Platform.EFModel;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess
{
    public class StructureCreationResults
    {
        public Structure Structure { get; set; }
        public IProgressReporter ProgressReporter { get; set; }
    }
    public class StructureAggregateCreationResults
    {
        public StructureAggregate StructureAggregate { get; set; }
        public IProgressReporter ProgressReporter { get; set; }
    }
}
