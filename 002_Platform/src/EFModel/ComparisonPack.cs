/*
 * Join entity linking one Comparison to one ResultPack by their id columns.
 */
namespace Risk.Platform.EFModel
{
    public class ComparisonPack
    {
        public int Id { get; set; }
        public int ResultPackId { get; set; }
        public int ComparisonId { get; set; }

        public virtual Comparison Comparison { get; set; }
        public virtual ResultPack ResultPack { get; set; }
    }
}
