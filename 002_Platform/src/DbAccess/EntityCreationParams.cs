/*
 * Shared creation inputs for a new entity: name, base currency and foreign-import flag.
 */
namespace Risk.Platform.DbAccess
{
    public class EntityCreationParams
    {
        public string Name { get; set; }
        public string BaseCurrency { get; set; }
        public bool IsForeignImport { get; set; }
    }
}
