/*
 * Plain data row for a product-return journal listing, keyed by an integer Id through
 * IPKable<int>; every property is an auto-property, so setting one raises no change notification
 * itself.
 */
using DalvoNo.Core.Abstractions;
using Prism.Mvvm;

namespace DalvoNo.Modules.Stock.RetourProduits
{


    public class RetourProduitJournalEntity : BindableBase, IPKable<int>
    {
        public int Id { get; set; }
        public string Produit{ get; set; }
        public decimal PrixVente { get; set; }
        public decimal Qte { get; set; }
        public string CodeBarre    { get; set; }
        public DateTime? Expiration { get; set; }
        public string Lot { get; set; }
        public string Origine { get; set; }
        public DateTime CreatedAt { get; set; }
        public string CreeParAffichage { get; set; }
    }
}
