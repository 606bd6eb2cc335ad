using DalvoNo.Models.SyncMirror;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalvoNo.Models
{
    /// <summary>
    /// Parapharmacy product: a ProduitSet with a manufacturer, a category, attribute values, and
    /// lot/expiry handling options.
    /// </summary>
    public class ParapharmacieSet : ProduitSet
    {
        // Fabricant optionnel du produit parapharmacie.
        private int? fabricantId;
        public int? FabricantId
        {
            get { return fabricantId; }
            set { SetProperty(ref fabricantId, value); }
        }

        private Fabricant? fabricant;
        [ForeignKey(nameof(FabricantId))]
        public virtual Fabricant? Fabricant
        {
            get { return fabricant; }
            set { SetProperty(ref fabricant, value); }
        }

        // Identifiant de la catégorie synchronisée (Categorie).
        private int? categorieId;
        public int? CategorieId
        {
            get { return categorieId; }
            set { SetProperty(ref categorieId, value); }
        }

        private Categorie? categorie;
        [ForeignKey(nameof(CategorieId))]
        public virtual Categorie? Categorie
        {
            get { return categorie; }
            set { SetProperty(ref categorie, value); }
        }

        /// <summary>
        /// Never initialised here, so it stays null until EF populates it or a value is assigned
        /// through the internal setter.
        /// </summary>
        private ICollection<ParapharmacieCategorieAttributSet> parapharmacieCategorieAttributs;
        public virtual ICollection<ParapharmacieCategorieAttributSet> ParapharmacieCategorieAttributs
        {
            get { return parapharmacieCategorieAttributs; }
            internal set { parapharmacieCategorieAttributs = value; }
        }

        /// <summary>
        /// Plain auto-properties like this one raise no change notification, unlike the
        /// SetProperty-backed ones.
        /// </summary>
        public int? FormeId { get; set; }

        // Prix de reference fournisseur.
        public decimal? PrixReference { get; set; }

        // True quand une revue humaine dans la fiche produit est nécessaire.
        public bool NeedsReview { get; set; }

        /// <summary>
        /// Expiry tracking is on by default for new products.
        /// </summary>
        private bool expirable = true;
        // Defaut a true : le produit est gere avec peremption.
        public bool Expirable
        {
            get { return expirable; }
            set { SetProperty(ref expirable, value); }
        }

        /// <summary>
        /// Lot tracking is on by default; when false, only a quantity is kept.
        /// </summary>
        private bool gereLot = true;
        // False : quantité seule, pas de lot.
        public bool GereLot
        {
            get { return gereLot; }
            set { SetProperty(ref gereLot, value); }
        }

        // Valeurs d'attribut parapharmacie du produit.
        public ICollection<ParapharmacieAttributValeur> AttributValeurs { get; set; }
            = new List<ParapharmacieAttributValeur>();
    }
}
