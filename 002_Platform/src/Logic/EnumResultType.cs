/*
 * Codes the three result kinds: plain result, aggregate and structure aggregate.
 */
namespace Risk.Platform.Logic {
    public enum EnumResultType {
        Result = 0,
        Aggregate = 1,
        StructureAggregate = 2
    }
}
