using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalvoNo.Models
{
    /// <summary>
    /// Associe un produit parapharmacie (<see cref="ParapharmacieSet"/>)
    /// à une valeur définie sur un attribut d'une catégorie (<see cref="CategorieAttributSet"/>).
    /// </summary>
    public class ParapharmacieCategorieAttributSet : BindableBase, IPKable<int>
    {
        /// <summary>
        /// Join row holding one product's value for one category attribute.
        /// </summary>
        private int id;
        /// <summary>Clé primaire.</summary>
        public int Id
        {
            get { return id; }
            set { SetProperty(ref id, value); }
        }

        /// <summary>
        /// Guid, because products are keyed by Guid, while this row and the attribute use int keys.
        /// </summary>
        private Guid produitId;
        /// <summary>Identifiant du produit parapharmacie auquel cette valeur d'attribut est associée.</summary>
        public Guid ProduitId
        {
            get { return produitId; }
            set { SetProperty(ref produitId, value); }
        }

        private int categorieAttributSetId;
        /// <summary>Identifiant de l'attribut (<see cref="CategorieAttributSet"/>) concerné par cette valeur.</summary>
        public int CategorieAttributSetId
        {
            get { return categorieAttributSetId; }
            set { SetProperty(ref categorieAttributSetId, value); }
        }

        /// <summary>
        /// Stored as free text whatever the attribute's kind; any parsing or validation happens
        /// elsewhere.
        /// </summary>
        private string valeur;
        /// <summary>
        /// Valeur saisie pour cet attribut.
        /// </summary>
        public string Valeur
        {
            get { return valeur; }
            set { SetProperty(ref valeur, value); }
        }

        /// <summary>
        /// Not virtual, unlike CategorieAttributSet, so lazy-loading proxies cannot load it;
        /// include it explicitly in queries.
        /// </summary>
        private ParapharmacieSet? produitSet;
        /// <summary>Produit parapharmacie auquel cette valeur d'attribut est associée.</summary>
        [ForeignKey(nameof(ProduitId))]
        public ParapharmacieSet? ProduitSet
        {
            get { return produitSet; }
            set { SetProperty(ref produitSet, value); }
        }

        private CategorieAttributSet? categorieAttributSet;
        /// <summary>L'attribut (<see cref="CategorieAttributSet"/>) concerné par cette valeur.</summary>
        [ForeignKey(nameof(CategorieAttributSetId))]
        public virtual CategorieAttributSet? CategorieAttributSet
        {
            get { return categorieAttributSet; }
            set { SetProperty(ref categorieAttributSet, value); }
        }
    }
}
