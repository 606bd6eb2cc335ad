/*
 * A flat view of one avoir, with the supplier reduced to its name plus the avoir's lines;
 * GetAvoirDetailAsync builds it.
 */
using DalvoNo.Core.Abstractions;
using DalvoNo.Modules.Stock.Avoirs;
using DalvoNo.Models;
using System.Collections.Generic;

namespace DalvoNo.Modules.Stock.Avoirs
{
    public class AvoirJournalEntry : IPKable
    {
        public int Id { get; set; }
        public DateTime DateEntree { get; set; }
        public string Numero { get; set; }
        public string NomFournisseur { get; set; } // On l'aplatit
        public TypeEntree TypeEntree { get; set; }
        public decimal TotalHt { get; set; }
        public decimal TotalTtc { get; set; }
        public decimal TotalRemise { get; set; }
        public decimal TotalNet { get; set; } // On garde les bons alias
        /// <summary>
        /// Starts as an empty list, so readers get an empty list rather than null unless it is set
        /// to null.
        /// </summary>
        public IList<LigneAvoirSet> LigneAvoirSets { get; set; } = new List<LigneAvoirSet>();
    }
}
