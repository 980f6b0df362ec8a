/*
 * One currency and double rate for a structure, linked through the required StructureId.
 */
namespace Risk.Platform.EFModel
{
    public partial class StructureRate
    {
        public int Id { get; set; }
        public int StructureId { get; set; }
        public string Currency { get; set; }
        public double Rate { get; set; }

        public virtual Structure Structure { get; set; }
    }
}
