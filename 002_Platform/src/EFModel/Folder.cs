/*
 * Entity for a folder tree in which each folder may point to its parent through ParentId and lists
 * its child folders in InverseParent. It also lists the comparisons, portfolio packs, result packs
 * and structures it holds.
 */
using System;
using System.Collections.Generic;

namespace Risk.Platform.EFModel
{
    public class Folder
    {
        /// <summary>
        /// Every collection starts empty, so the lists on a newly constructed folder are not null.
        /// </summary>
        public Folder()
        {
            Comparisons = new HashSet<Comparison>();
            InverseParent = new HashSet<Folder>();
            PortfolioPacks = new HashSet<PortfolioPack>();
            ResultPacks = new HashSet<ResultPack>();
            Structures = new HashSet<Structure>();
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int? ParentId { get; set; }
        public DateTime Date { get; set; }

        public virtual Folder Parent { get; set; }
        public virtual ICollection<Comparison> Comparisons { get; set; }
        public virtual ICollection<Folder> InverseParent { get; set; }
        public virtual ICollection<PortfolioPack> PortfolioPacks { get; set; }
        public virtual ICollection<ResultPack> ResultPacks { get; set; }
        public virtual ICollection<Structure> Structures { get; set; }
    }
}
