/*
 * Mirrors a manufacturer, importer or distributor with a required name and an optional country,
 * both searchable, plus the sync fields.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;
using System;

namespace DalvoNo.Models.SyncMirror
{
    // ==================== Nomenclature Produits (miroir serveur) ====================
    // Renommer une propriété = casser la synchronisation.

    /// <summary>Laboratoire fabricant / importateur / distributeur</summary>
    public class Fabricant : BindableBase, IPKable<int>, Sync.Library.Interfaces.ISyncEntity<int>
    {
        private int id;
        private string nom = string.Empty;
        private string pays = string.Empty;

        public int Id { get => id; set => SetProperty(ref id, value); }
        /// <summary>
        /// Required, capped at 300 characters, and shown in search under the heading Fabricant.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.MaxLength(300)]
        [SearchUI("Fabricant")]
        public string Nom { get => nom; set => SetProperty(ref nom, value); }
        /// <summary>
        /// Has a 100-character cap but no [Required]; it starts as an empty string rather than
        /// null.
        /// </summary>
        [System.ComponentModel.DataAnnotations.MaxLength(100)]
        [SearchUI(nameof(Pays))]
        public string Pays { get => pays; set => SetProperty(ref pays, value); }
        public DateTime LastModified { get; set; }
        public bool IsDeleted { get; set; }
        public long Version { get; set; }
        public bool IsSync { get; set; }
    }
}
