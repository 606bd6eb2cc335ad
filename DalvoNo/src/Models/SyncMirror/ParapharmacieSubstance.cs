/*
 * Links a parapharmacy product, by its Guid, to one active substance by int id. It holds an
 * optional dosage and unit, a source tag, a position and an optional confidence value, plus the
 * sync fields.
 */
using DalvoNo.Core.Abstractions;
using System;
using System.ComponentModel.DataAnnotations;

namespace DalvoNo.Models.SyncMirror
{
    // ==================== Produit Parapharmacie (miroir serveur) ====================
    // Renommer une propriété = casser la synchronisation.

    /// <summary>Jonction parapharmacie ↔ substance active.</summary>
    public class ParapharmacieSubstance : IPKable<int>, Sync.Library.Interfaces.ISyncEntity<int>
    {
        public System.Guid ParapharmacieId { get; set; }
        public int SubstanceId { get; set; }
        public Substance? Substance { get; set; }

        public decimal? Dosage { get; set; }
        [MaxLength(10)]
        public string? UniteDosage { get; set; }
        /// <summary>
        /// Capped at 10 characters with no [Required]; it starts as an empty string.
        /// </summary>
        [MaxLength(10)]
        public string Source { get; set; } = string.Empty;
        /// <summary>
        /// A plain int position, 0 on a new instance.
        /// </summary>
        public int Ordre { get; set; }
        public decimal? Confiance { get; set; }
        public DateTime LastModified { get; set; }
        public bool IsDeleted { get; set; }
        public long Version { get; set; }
        public bool IsSync { get; set; }
        public int Id { get; set; }
    }
}
