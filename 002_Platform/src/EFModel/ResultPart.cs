/*
 * Joins a result to a pack with a decimal Weight; both ids are required and the row has its own
 * Id.
 */
namespace Risk.Platform.EFModel
{
    public partial class ResultPart
    {
        public int Id { get; set; }
        public int ResultId { get; set; }
        public int ResultPackId { get; set; }
        public decimal Weight { get; set; }

        public virtual Result Result { get; set; }
        public virtual ResultPack ResultPack { get; set; }
    }
}
