/*
 * Mirrors a parapharmacy product keyed by a Guid. It holds a required commercial name of up to 250
 * characters, an optional barcode and description, category and manufacturer ids, and a dictionary
 * of product-specific attributes.
 */
using DalvoNo.Core.Abstractions;
using System;
using System.Collections.Generic;

namespace DalvoNo.Models.SyncMirror
{
    // ==================== Produit Parapharmacie (miroir serveur) ====================
    // Renommer une propriété = casser la synchronisation.

    /// <summary>Produit parapharmacie.</summary>
    public class Parapharmacie : IPKable<Guid>, Sync.Library.Interfaces.ISyncEntity<Guid>
    {
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.MaxLength(250)]
        public string NomCommercial { get; set; } = string.Empty;
        public string? CodeBarre { get; set; }
        /// <summary>
        /// Plain ids with no navigation properties; both are non-nullable, so an unset value is 0.
        /// </summary>
        public int CategorieId { get; set; }
        public int FabricantId { get; set; }
        public string? Description { get; set; }
        /// <summary>
        /// Keys map to values of any type; the dictionary starts empty.
        /// </summary>
        public Dictionary<string, object> AttributsSpecifiques { get; set; } = new();
        public DateTime LastModified { get; set; }
        public bool IsDeleted { get; set; }
        public long Version { get; set; }
        public bool IsSync { get; set; }
        public Guid Id { get; set; }
    }
}
