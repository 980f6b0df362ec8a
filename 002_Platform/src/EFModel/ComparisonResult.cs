/*
 * Join entity linking one Comparison to one Result through the two id columns.
 */
namespace Risk.Platform.EFModel
{ 
    public class ComparisonResult
    {
        public int Id { get; set; }
        public int ResultId { get; set; }
        public int ComparisonId { get; set; }

        public virtual Comparison Comparison { get; set; }
        public virtual Result Result { get; set; }
    }
}
