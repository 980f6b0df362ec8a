/*
 * Holds a creation date, a version string, an id and an optional last access time.
 */
using System;

namespace Risk.Platform.EFModel
{
    public class Info
    {
        public DateTime CreationDate { get; set; }
        public string Version { get; set; }
        public int Id { get; set; }
        public DateTime? LastAccess { get; set; }
    }
}
