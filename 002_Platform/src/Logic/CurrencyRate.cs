namespace Risk.Platform.Logic
{
    /// <summary>
    /// Exchange rate of a currency against the base currency
    /// </summary>
    public class CurrencyRate
    {
        public string Currency { get; set; }
        public double Rate { get; set; }
    }
}
