/*
 * One currency and double rate for a pack, linked through the required ResultPackId.
 */
namespace Risk.Platform.EFModel
{
    public partial class ResultPackRate
    {
        public int Id { get; set; }
        public int ResultPackId { get; set; }
        public string Currency { get; set; }
        public double Rate { get; set; }

        public virtual ResultPack ResultPack { get; set; }
    }
}
