namespace DalvoNo.Models
{
    /// <summary>
    /// Colisage d'un produit : Colis = combien
    /// d'unités (boîtes / sachets / etc.) par colis.
    ///
    /// - Grid-friendly : property setters directs.
    /// </summary>
    public class ColisageProduitSet
    {
        public Guid ProduitId { get; set; }

        /// <summary>
        /// Example: Colis 12 means one case holds 12 units.
        /// </summary>
        public int Colis { get; set; }                  // unités par colis
        public bool NonSubstituable { get; set; }
        public int StockMinimum { get; set; }           // déclenche commande auto quand stock ≤ ce seuil
        public int CouvertureJours { get; set; }        // jours à couvrir dans le calcul d'achat
        public DateTime DateModification { get; set; }
    }
}
