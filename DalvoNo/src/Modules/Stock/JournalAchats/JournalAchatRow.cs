/*
 * Flat, bindable row shown in the purchase journal grid; the same shape carries entries, credit
 * notes and financial discounts.
 */
using System;
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Modules.Stock.JournalAchats
{
    /// <summary>
    /// Une ligne du journal des achats : entrée, avoir ou remise financière,
    /// selon <see cref="Category"/>.
    /// </summary>
    public class JournalAchatRow : Prism.Mvvm.BindableBase, IPKable<int>
    {
        public int Id { get; set; }
        /// <summary>
        /// JournalAchatsRowColorConverter recognises "Entree", "Avoir" and "RemiseFinanciere"; any
        /// other value gets no row colour.
        /// </summary>
        public string Category { get; set; }
        public string TypeDocument { get; set; }
        public DateTime DateEntree { get; set; }
        public string Numero { get; set; }
        public string NomFournisseur { get; set; }
        public string Employe { get; set; }
        public DateTime CreatedAt { get; set; }
        public string ModifieParAffichage { get; set; }
        /// <summary>
        /// Nullable, unlike CreatedAt, so a row that was never modified can hold no date.
        /// </summary>
        public DateTime? LastModifiedAt { get; set; }
        public decimal TotalHt { get; set; }
        public decimal TotalTtc { get; set; }
        public decimal TotalRemise { get; set; }
        public decimal TotalNet { get; set; }
        public DateTime? DateCloture { get; set; }
        public bool HasAnyReclamation { get; set; }
    }
}
