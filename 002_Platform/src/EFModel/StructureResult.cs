/*
 * Pairs an aggregate with a result by their two ids, with navigations to both and no Id.
 */
namespace Risk.Platform.EFModel
{
    public partial class StructureResult
    {
        public int StructureAggregateId { get; set; }
        public int ResultId { get; set; }

        public virtual Result Result { get; set; }
        public virtual StructureAggregate StructureAggregate { get; set; }
    }
}
