/*
 * Mirrors a pharmaceutical form with its name and a normalised name, both capped at 200 characters
 * and searchable, plus the sync fields.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;
using System;

namespace DalvoNo.Models.SyncMirror
{
    // ==================== Nomenclature Produits (miroir serveur) ====================
    // Renommer une propriété = casser la synchronisation.

    /// <summary>Forme pharmaceutique : comprimé, sirop, injectable…</summary>
    public class Forme : BindableBase, IPKable<int>, Sync.Library.Interfaces.ISyncEntity<int>
    {
        private int id;
        private string nom = string.Empty;
        /// <summary>
        /// Has no initializer, unlike nom, so it reads null until assigned.
        /// </summary>
        private string nomNormalise;

        public int Id { get => id; set => SetProperty(ref id, value); }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.MaxLength(200)]
        [SearchUI("Forme")]
        public string Nom { get => nom; set => SetProperty(ref nom, value); }
        [System.ComponentModel.DataAnnotations.MaxLength(200)]
        [SearchUI("Nom normalisé")]
        public string NomNormalise { get => nomNormalise; set => SetProperty(ref nomNormalise, value); }
        public DateTime LastModified { get; set; }
        public bool IsDeleted { get; set; }
        public long Version { get; set; }
        public bool IsSync { get; set; }
    }
}
