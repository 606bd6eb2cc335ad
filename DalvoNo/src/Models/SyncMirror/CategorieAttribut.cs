/*
 * Joins one Categorie to one AttributDefinition by their ids. For each pair it records whether the
 * attribute is required, whether it contributes to the name and at which position.
 */
using DalvoNo.Core.Abstractions;
using Sync.Library.Interfaces;
using System;

namespace DalvoNo.Models.SyncMirror
{
    // ==================== Catalogue dynamique (miroir serveur) ====================
    // Copies des entités dynamiques côté client desktop.
    // Renommer une propriété = casser la synchronisation.

    public class CategorieAttribut : IPKable, IPKable<int>, ISyncEntity<int>
    {
        public int Id { get; set; }

        public int CategorieId { get; set; }
        /// <summary>
        /// Set to null! so the non-nullable reference compiles; it stays null until something
        /// assigns or loads it, and the same holds for AttributDefinition below.
        /// </summary>
        public Categorie Categorie { get; set; } = null!;

        public int AttributDefinitionId { get; set; }
        public AttributDefinition AttributDefinition { get; set; } = null!;

        public bool EstRequis { get; set; }
        public bool ContribueAuNom { get; set; }
        public int OrdreDansNom { get; set; }

        public DateTime LastModified { get; set; }
        public bool IsDeleted { get; set; }
        public long Version { get; set; }
        public bool IsSync { get; set; }
    }
}
