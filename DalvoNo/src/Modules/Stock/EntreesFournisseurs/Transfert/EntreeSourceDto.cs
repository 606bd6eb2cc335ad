using System;
using System.Collections.Generic;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Transfert
{
    /// <summary>
    /// L'entrée dont on déplace des lots : ses totaux avant l'opération, et les lignes candidates
    /// au transfert.
    /// </summary>
    public sealed class EntreeSourceDto
    {
        public int EntreeId { get; set; }
        public string Numero { get; set; }
        public TypeEntree TypeEntree { get; set; }
        public DateTime DateEntree { get; set; }
        public Guid FournisseurId { get; set; }
        public string Fournisseur { get; set; }
        public bool IsRemiseGlobal { get; set; }
        /// <summary>
        /// Net before the transfer; Calculer removes the selected lines from it using this entry's
        /// own discount mode.
        /// </summary>
        public decimal TotalNet { get; set; }
        /// <summary>Net porté par la facture fournisseur, 0 s'il n'y en a pas.</summary>
        public decimal TotalNetFacture { get; set; }
        /// <summary>
        /// Compared with the selection size to detect a source left with no lines; starts as an
        /// empty list rather than null.
        /// </summary>
        public List<LigneATransfererDto> Lignes { get; set; } = new();

        /// <summary>Le BL ou la facture n'a pas forcément de numéro : mention de l'absence plutôt
        /// qu'un trou dans la phrase — et l'identifiant, pour le distinguer des sans numéro.</summary>
        public string Designation => ImpactTransfertEntree.Designation(TypeEntree, Numero, EntreeId);
    }
}
