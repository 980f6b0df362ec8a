/*
 * Join entity linking one Comparison to one StructureAggregate, with both ids held as foreign
 * keys.
 */
namespace Risk.Platform.EFModel
{
    public class ComparisonStructureAggregate
    {
        public int Id { get; set; }
        public int StructureAggregateId { get; set; }
        public int ComparisonId { get; set; }

        public virtual Comparison Comparison { get; set; }
        public virtual StructureAggregate StructureAggregate { get; set; }
    }
}
