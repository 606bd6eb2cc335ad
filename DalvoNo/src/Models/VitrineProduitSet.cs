namespace DalvoNo.Models
{
    /// <summary>
    /// Publication en ligne d'un produit via le moteur de la Boutique.
    /// Couche UI additionnelle : n'altère jamais le champ Published du moteur.
    /// </summary>
    public class VitrineProduitSet
    {
        /// <summary>
        /// Keyed by product, so a product has at most one publication row.
        /// </summary>
        public Guid ProduitId { get; set; }
        public bool Publie { get; set; }
        /// <summary>
        /// Null means no specific online price is set here.
        /// </summary>
        public decimal? PrixEnLigne { get; set; }
        public DateTime ModifieLe { get; set; } = DateTime.Now;
        public DateTime? PublieLe { get; set; }

        public virtual ProduitSet? Produit { get; set; }
    }
}
