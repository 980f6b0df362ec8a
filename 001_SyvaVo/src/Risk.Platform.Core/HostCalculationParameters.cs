/*
 * Keeps a host's external parameters of type T together with the engine's CalculationParameters
 * and saves or loads both as one JSON document. Load then copies four shared fields from the
 * external half onto the internal half.
 */
using Newtonsoft.Json;
using Risk.Platform.DbAccess;
using System.IO;

namespace Risk.Platform.Core
{
    public class HostCalculationParameters<T> where T:IExternalParameters    
    {
        public T ExternalParameters;
        public CalculationParameters InternalParameters;

        public void SaveToFile(string filepath)
        {
            File.WriteAllText(filepath, JsonConvert.SerializeObject(this));
        }

        /// <summary>
        /// Overwrites the internal event range, sample count and country code with the external
        /// values, so the external settings win over whatever the internal half held. Throws
        /// NullReferenceException if either half is null.
        /// </summary>
        internal void CopyExternalToInternal()
        {
            InternalParameters.MinEventId = ExternalParameters.MinEventId;
            InternalParameters.MaxEventId = ExternalParameters.MaxEventId;
            InternalParameters.NumSamples = ExternalParameters.NumSamples;
            InternalParameters.CountryCode = ExternalParameters.CountryCode;
        }

        public static HostCalculationParameters<T> Load(string filepath)
        {
            var p = JsonConvert.DeserializeObject<HostCalculationParameters<T>>(File.ReadAllText(filepath));
            p.CopyExternalToInternal();
            return p;
        }
    }
}
