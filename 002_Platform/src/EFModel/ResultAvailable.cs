/*
 * One output kept for a result: a byte resolution, a name, its row count and a size, linked by
 * ResultId.
 */
namespace Risk.Platform.EFModel
{
    public partial class ResultAvailable
    {
        public int Id { get; set; }
        public int ResultId { get; set; }
        public byte Resolution { get; set; }
        public string Name { get; set; }
        public long NumRows { get; set; }
        public double Size { get; set; }

        public virtual Result Result { get; set; }
    }
}
