using DalvoNo.Core.Abstractions;
using System;

namespace DalvoNo.Modules.Stock.AchatsClient
{
    /// <summary>
    /// Ligne du journal des achats clients (projection plate, sans FK ni
    /// collection de détail).
    /// </summary>
    public class AchatClientJournalEntry : IPKable
    {
        public int Id { get; set; }
        public int? ClientSetId { get; set; }
        public DateTime DateEntree { get; set; }
        /// <summary>
        /// Names are flattened into strings so the journal grid needs no foreign-key lookup.
        /// </summary>
        public string NomClient { get; set; }
        public string Employe { get; set; }
        public string Poste { get; set; }
        public DateTime CreatedAt { get; set; }
        public string ModifieParAffichage { get; set; }
        public DateTime? LastModifiedAt { get; set; }
        public decimal TotalNet { get; set; }
    }
}
