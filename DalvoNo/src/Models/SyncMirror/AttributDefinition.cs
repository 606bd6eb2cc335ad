/*
 * Describes one dynamic catalogue attribute: a technical name, a display label and a data type. It
 * is linked to categories through CategorieAttribut rows, and the last four scalar fields hold the
 * sync state that ISyncEntity<int> requires.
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

    public class AttributDefinition : IPKable, IPKable<int>, ISyncEntity<int>
    {
        public int Id { get; set; }

        /// <summary>
        /// Required and capped at 50 characters, while Label below allows 100.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.MaxLength(50)]
        public string NomTechnique { get; set; } = string.Empty;

        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.MaxLength(100)]
        public string Label { get; set; } = string.Empty;

        public TypeDonnee TypeDonnee { get; set; }

        public string? Description { get; set; }

        public string? Tags { get; set; }

        public DateTime LastModified { get; set; }
        public bool IsDeleted { get; set; }
        public long Version { get; set; }
        public bool IsSync { get; set; }

        /// <summary>
        /// One CategorieAttribut for each category that uses this attribute; the list starts empty,
        /// so items can be added without a null check.
        /// </summary>
        public ICollection<CategorieAttribut> CategorieAttributs { get; set; } = new List<CategorieAttribut>();
    }
}
