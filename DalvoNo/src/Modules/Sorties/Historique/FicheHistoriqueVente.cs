using System;

namespace DalvoNo.Modules.Sorties.Historique
{
    /// <summary>
    /// Projection légère d'une vente pour l'historique — pas d'entité complète ni de
    /// ventilation, juste de quoi reconstituer sa trace.
    /// </summary>
    public sealed class FicheHistoriqueVente
    {
        /// <summary>
        /// All properties are init-only, so each record is fixed once it has been read.
        /// </summary>
        public int Id { get; init; }
        public string Nature { get; init; }
        public DateTime CreatedAt { get; init; }
        public DateTime DateVente { get; init; }
        public int? CreatedBy { get; init; }
        public DateTime? LastModifiedAt { get; init; }
        public int? LastModifiedBy { get; init; }
        public DateTime? DateSignature { get; init; }
        public string NumeroFacture { get; init; }
        public bool IsInstance { get; init; }
        public bool IsInstanceReglee { get; init; }
        public decimal TotalNet { get; init; }
        /// <summary>
        /// Filled when this sale was created as the remainder of another sale; it holds the Id of
        /// that sale.
        /// </summary>
        public int? ReliquatDeSortieId { get; init; }
    }
}
