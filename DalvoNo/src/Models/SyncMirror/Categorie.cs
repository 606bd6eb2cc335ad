/*
 * Mirrors a catalogue category with a required name of up to 100 characters, an optional
 * description and tags, a display order, and the same four sync fields as the other mirror
 * entities.
 */
using DalvoNo.Core.Abstractions;
using Sync.Library.Interfaces;
using System;
using System.Collections.Generic;

namespace DalvoNo.Models.SyncMirror
{
    // ==================== Catalogue dynamique (miroir serveur) ====================
    // Copies des entités dynamiques côté client desktop.
    // Renommer une propriété = casser la synchronisation.

    public class Categorie : IPKable, IPKable<int>, ISyncEntity<int>
    {
        public int Id { get; set; }

        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.MaxLength(100)]
        public string Nom { get; set; } = string.Empty;

        public string? Description { get; set; }

        /// <summary>
        /// A new instance starts at 1, not 0.
        /// </summary>
        public int OrdreCategorieNom { get; set; } = 1;

        public string? Tags { get; set; }

        public DateTime LastModified { get; set; }
        public bool IsDeleted { get; set; }
        public long Version { get; set; }
        public bool IsSync { get; set; }

        /// <summary>
        /// Join rows to AttributDefinition; starts as an empty list.
        /// </summary>
        public ICollection<CategorieAttribut> CategorieAttributs { get; set; } = new List<CategorieAttribut>();
    }
}
