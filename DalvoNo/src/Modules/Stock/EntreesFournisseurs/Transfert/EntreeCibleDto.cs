using System;
using System.Collections.Generic;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Transfert
{
    /// <summary>Une entrée candidate à l'accueil des lots, avec de quoi mesurer l'incidence du transfert dessus.</summary>
    public sealed class EntreeCibleDto
    {
        public int Id { get; set; }
        public string Numero { get; set; }
        public TypeEntree TypeEntree { get; set; }
        public DateTime DateEntree { get; set; }
        public Guid FournisseurId { get; set; }
        public string Fournisseur { get; set; }
        public int NbLignes { get; set; }
        public bool IsRemiseGlobal { get; set; }
        public decimal TotalNet { get; set; }
        /// <summary>Net porté par la facture fournisseur de l'entrée, 0 s'il n'y en a pas.</summary>
        public decimal TotalNetFacture { get; set; }
        public List<string> Produits { get; set; } = new();

        /// <summary>
        /// Set by whoever builds the DTO; nothing here derives it from FournisseurId.
        /// </summary>
        public bool EstAutreFournisseur { get; set; }

        public string Designation => ImpactTransfertEntree.Designation(TypeEntree, Numero, Id);

        public string ApercuProduits
        {
            get
            {
                // An entry with no lines gets a placeholder instead of an empty preview.
                if (NbLignes == 0)
                {
                    return "Aucune ligne pour l'instant";
                }
                // Seulement les produits effectivement montrés : le reste est compté après « + ».
                var apercu = string.Join(" · ", Produits);
                // Only the names actually listed are joined. With NbLignes 5 and 3 names: "A · B ·
                // C · +2". If Produits holds as many names as NbLignes or more, no count is added.
                return NbLignes <= Produits.Count
                    ? apercu
                    : $"{apercu} · +{NbLignes - Produits.Count}";
            }
        }
    }
}
