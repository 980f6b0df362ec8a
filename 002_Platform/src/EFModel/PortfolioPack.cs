/*
 * Groups portfolios under a name and an optional folder; each portfolio points back through its
 * nullable PortfolioPackId.
 */
using System;
using System.Collections.Generic;

namespace Risk.Platform.EFModel
{
    public partial class PortfolioPack
    {
        public PortfolioPack()
        {
            // Starts empty so portfolios can be added without a null check.
            Portfolios = new HashSet<Portfolio>();
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int? FolderId { get; set; }
        public DateTime Date { get; set; }

        public virtual Folder Folder { get; set; }
        public virtual ICollection<Portfolio> Portfolios { get; set; }
    }
}
