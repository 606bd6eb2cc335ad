namespace DalvoNo.Models
{
    /// <summary>
    /// Blocage de vente poste par poste : stoppe la sortie au-delà d'un stock
    /// mini (ProduitId, tous postes) OU d'un stock référence de colis
    /// (LigneEntreeId, cette lot). Null = pas de blocage unité, null = pas
    /// de blocage colis. Le « colis en réserve » reste toujours vendable.
    /// </summary>
    public class BlocageVenteSet
    {
        /// <summary>
        /// Either ProduitId or LigneEntreeId selects what is blocked; the other stays null.
        /// </summary>
        public int Id { get; set; }
        public Guid? ProduitId { get; set; }
        public int? LigneEntreeId { get; set; }
        /// <summary>
        /// Stock threshold beyond which the exit is stopped.
        /// </summary>
        public decimal? Seuil { get; set; }
        public string? Motif { get; set; }
        public DateTime CreeLe { get; set; } = DateTime.Now;
        public DateTime? ModifieLe { get; set; }

        public virtual ProduitSet? Produit { get; set; }
        public virtual LigneEntreeSet? LigneEntree { get; set; }
    }
}
