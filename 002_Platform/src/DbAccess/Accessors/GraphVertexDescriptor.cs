/*
 * Plain records for a graph: edges name their end vertices by string and carry a label and type,
 * and each vertex has a name and an IsLoc flag.
 */
namespace Risk.Platform.DbAccess.Accessors
{
    public class GraphEdgeDescriptor
    {
        public string FromVertex { get; set; }

        public string ToVertex { get; set; }

        public string Label { get; set; }

        public string Type { get; set; }
    }

    public class GraphVertexDescriptor
    {
        public string Name { get; set; }

        public bool IsLoc { get; set; }
    }
}
