using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess
{
    /// <summary>
    /// The event set a calculation runs on: peril, country, the model's event set id and the years it simulates
    /// </summary>
    public class EventSetDescriptor
    {
        /// <summary>
        /// Values are stored as given, with no checks, and are read-only after construction.
        /// </summary>
        public EventSetDescriptor(EnumPeril peril, string countryCode, string descriptorId, int simulationYears)
        {
            Peril = peril;
            CountryCode = countryCode;
            DescriptorId = descriptorId;
            SimulationYears = simulationYears;
        }

        public EnumPeril Peril { get; }
        public string CountryCode { get; }
        public string DescriptorId { get; }
        public int SimulationYears { get; }
    }
}
