/*
 * Holds per-product sales, coverage and reorder figures keyed by ProduitId, with LastComputed
 * recording when they were filled in; the class only stores these figures and computes none of
 * them.
 */
using System;

namespace DalvoNo.Models
{
    public class ProduitStats
    {
        public Guid ProduitId { get; set; }
        public decimal QteStockSnapshot { get; set; }
        public decimal UnitesVendues7J { get; set; }
        public decimal UnitesVendues30J { get; set; }
        public decimal UnitesVendues90J { get; set; }
        public decimal MoyenneJournaliere7J { get; set; }
        public decimal MoyenneJournaliere30J { get; set; }
        public decimal Velocite { get; set; }

        /// <summary>
        /// Starts at 1 rather than 0, unlike the other figures, so a new instance never carries a
        /// zero factor.
        /// </summary>
        public decimal FacteurSaisonnier { get; set; } = 1m;

        public decimal JoursDeCouverture { get; set; }
        public decimal PointDeReapprovisionnement { get; set; }
        public decimal QteSuggere { get; set; }

        public decimal DernierPrixAchat { get; set; }
        public DateTime? DerniereVente { get; set; }
        public Guid? DernierFournisseurId { get; set; }

        public DateTime LastComputed { get; set; }

        public virtual ProduitSet Produit { get; set; } = null!;
    }
}
