/*
 * Links a parent aggregate to a child aggregate by two int ids, each backed by its own navigation,
 * with no Id.
 */
namespace Risk.Platform.EFModel
{
    public partial class StructureAggregateCollection
    {
        public int StructureAggregateParentId { get; set; }
        public int StructureAggregateChild { get; set; }

        public virtual StructureAggregate StructureAggregateChildNavigation { get; set; }
        public virtual StructureAggregate StructureAggregateParent { get; set; }
    }
}
