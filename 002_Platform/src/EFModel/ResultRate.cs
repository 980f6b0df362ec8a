/*
 * One currency and double rate attached to a single result through ResultId; a result can hold
 * several.
 */
namespace Risk.Platform.EFModel
{
    public partial class ResultRate
    {
        public int Id { get; set; }
        public int ResultId { get; set; }
        public string Currency { get; set; }
        public double Rate { get; set; }

        public virtual Result Result { get; set; }
    }
}
