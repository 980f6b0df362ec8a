using System.Collections.Generic;
using Risk.Platform.DbAccess.Accessors;
using Risk.Platform.Logic;
using Point = Risk.Platform.DbAccess.Calculators.Point;

namespace Risk.Platform.DbAccess.Calculators
{
    // ReSharper disable InconsistentNaming
    // ReSharper disable IdentifierTypo

    /// <summary>
    /// Preselects and preloads stuff for flood hazard processing
    /// </summary>
    [ProtoBuf.ProtoContract]
    public struct FloodPoint {

        /// <summary>
        /// Dictionary of flood depths. Key is eventId
        /// </summary>
        [ProtoBuf.ProtoMember(3)]
        public Dictionary<int,double> Depths;

        /// <summary>
        /// ProtoMember numbers 3 to 6 are the serialized field tags, so renumbering or reusing one
        /// breaks reading data already stored.
        /// </summary>
        [ProtoBuf.ProtoMember(4)]
        public bool Defined;

        [ProtoBuf.ProtoMember(5)]
        public bool IsFez;

        /// <summary>
        /// Stored as a byte, so catchment ids range from 0 to 255.
        /// </summary>
        [ProtoBuf.ProtoMember(6)]
        public byte CatchmentId;
    }
}
