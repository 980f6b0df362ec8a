/*
 * Adds the Oasis item, coverage and result conduits to the shared external parameters.
 */
using Risk.Platform.DbAccess.Connections;

namespace Risk.Platform.Core.Hosts
{
    public class OasisLMFParameters : IExternalParameters
    {
        public ConduitService ItemConduit;
        public ConduitService CoverageConduit;
        public ConduitService ResultConduit;
    }
}
