/*
 * Mirrors a brand or trade name, optionally tied to a Fabricant, with a description and a flag
 * marking a princeps product.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;
using System;

namespace DalvoNo.Models.SyncMirror
{
    // ==================== Nomenclature Produits (miroir serveur) ====================
    // Renommer une propriété = casser la synchronisation.

    /// <summary>Nom commercial / marque (éventuellement princeps)</summary>
    public class NomMarque : BindableBase, IPKable<int>, Sync.Library.Interfaces.ISyncEntity<int>
    {
        private int _id;
        private string _nom = string.Empty;
        private int? _fabricantId;
        private string _description = string.Empty;
        private bool _estPrinceps;

        public int Id { get => _id; set => SetProperty(ref _id, value); }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.MaxLength(300)]
        [SearchUI(nameof(Nom))]
        public string Nom { get => _nom; set => SetProperty(ref _nom, value); }
        /// <summary>
        /// Nullable foreign key, so a brand may have no manufacturer. The Fabricant navigation
        /// below is a plain property that is filled only when loaded or set, and changing one does
        /// not update the other.
        /// </summary>
        public int? FabricantId { get => _fabricantId; set => SetProperty(ref _fabricantId, value); }
        public Fabricant? Fabricant { get; set; }

        /// <summary>
        /// Capped at 2000 characters and searchable, with no [Required]; it starts as an empty
        /// string, not null.
        /// </summary>
        [System.ComponentModel.DataAnnotations.MaxLength(2000)]
        [SearchUI(nameof(Description))]
        public string Description { get => _description; set => SetProperty(ref _description, value); }
        /// <summary>
        /// Searchable under the heading Princeps; false on a new instance.
        /// </summary>
        [SearchUI("Princeps")]
        public bool EstPrinceps { get => _estPrinceps; set => SetProperty(ref _estPrinceps, value); }
        public DateTime LastModified { get; set; }
        public bool IsDeleted { get; set; }
        public long Version { get; set; }
        public bool IsSync { get; set; }
    }
}
