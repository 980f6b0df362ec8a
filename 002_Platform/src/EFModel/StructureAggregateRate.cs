/*
 * One currency and double rate for an aggregate, linked through the required StructureAggregateId.
 */
namespace Risk.Platform.EFModel
{
    public partial class StructureAggregateRate
    {
        public int Id { get; set; }
        public int StructureAggregateId { get; set; }
        public string Currency { get; set; }
        public double Rate { get; set; }

        public virtual StructureAggregate StructureAggregate { get; set; }
    }
}
