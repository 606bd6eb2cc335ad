/*
 * Describes a substance entity that implements ISyncEntity<int> and the IPKable interfaces. It
 * holds a name, a normalised name, optional synonyms and family, validation and sync flags, and a
 * collection of ParapharmacieSubstance links.
 */
#nullable disable
using DalvoNo.Core.Abstractions;
using Sync.Library.Interfaces;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DalvoNo.Models.SyncMirror
{
    public class Substance : IPKable, IPKable<int>, ISyncEntity<int>
    {
        public int Id { get; set; }
        [Required]
        [MaxLength(200)]
        public string Nom { get; set; } = string.Empty;
        [Required]
        [MaxLength(200)]
        public string NomNormalise { get; set; } = string.Empty;
        public string Synonymes { get; set; }
        [MaxLength(100)]
        public string Famille { get; set; }
        public bool ValidePharmacien { get; set; }
        public System.DateTime LastModified { get; set; }
        public bool IsDeleted { get; set; }
        public long Version { get; set; }
        public bool IsSync { get; set; }
        /// <summary>
        /// Starts as an empty list, so code can add links to a new instance without a null check.
        /// </summary>
        public ICollection<ParapharmacieSubstance> Produits { get; set; } = new List<ParapharmacieSubstance>();
    }
}
