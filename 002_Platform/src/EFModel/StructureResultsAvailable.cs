/*
 * One output kept for an aggregate, shaped like ResultAvailable: a byte resolution, a name, a row
 * count and a size, linked by StructureAggregateId.
 */
namespace Risk.Platform.EFModel
{
    public partial class StructureResultsAvailable
    {
        public int Id { get; set; }
        public int StructureAggregateId { get; set; }
        public byte Resolution { get; set; }
        public string Name { get; set; }
        public long NumRows { get; set; }
        public double Size { get; set; }

        public virtual StructureAggregate StructureAggregate { get; set; }
    }
}
