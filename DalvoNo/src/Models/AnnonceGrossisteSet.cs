/*
 * Plain record of one supplier announcement: that supplier's availability for a product, the
 * quantity granted, and when it was recorded.
 */
namespace DalvoNo.Models
{
    // Structures d'analyse grossiste
    public class AnnonceGrossisteSet
    {
        public int Id { get; set; }
        public Guid FournisseurId { get; set; }
        public Guid ProduitId { get; set; }
        public DisponibiliteFournisseur Disponibilite { get; set; }
        public decimal QteAccordee { get; set; }
        public DateTime Date { get; set; }
    }
}
