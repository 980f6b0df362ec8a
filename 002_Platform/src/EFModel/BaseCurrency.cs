/*
 * Pairs a currency code with a numeric exchange rate.
 */
namespace Risk.Platform.EFModel
{
    public class BaseCurrency
    {
        public string Currency { get; set; }
        public double Rate { get; set; }
    }
}
