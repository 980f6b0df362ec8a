/*
 * Exposes a row whose values are read and written by string key.
 */
namespace Risk.Platform.DbAccess.Import {
    public interface IRowStore {
        object this[string index] { get; set; }
    }
}
