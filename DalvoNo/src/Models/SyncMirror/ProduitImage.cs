using DalvoNo.Core.Abstractions;
using System;
using System.ComponentModel.DataAnnotations;

namespace DalvoNo.Models.SyncMirror
{
    // ==================== Images Produits (miroir serveur) ====================
    // Renommer une propriété = casser la synchronisation.

    /// <summary>Entité miroir de ProduitImage.</summary>
    public class ProduitImage : IPKable<int>, Sync.Library.Interfaces.ISyncEntity<int>
    {
        /// <summary>
        /// Key mirrored from the server.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Required, so it cannot be null; it starts as an empty string.
        /// </summary>
        [Required]
        public string Url { get; set; } = string.Empty;
        /// <summary>
        /// Nothing here guarantees that only one image per product is the main one.
        /// </summary>
        public bool IsMain { get; set; }
        public Guid ProduitId { get; set; } // Représente soit l'Id de Medicament, soit l'Id de Parapharmacie
        /// <summary>
        /// Sync fields. IsDeleted is carried through sync as a soft delete.
        /// </summary>
        public DateTime LastModified { get; set; }
        public bool IsDeleted { get; set; }
        public long Version { get; set; }
        public bool IsSync { get; set; }
    }
}
