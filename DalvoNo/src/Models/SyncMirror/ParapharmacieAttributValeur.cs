using DalvoNo.Core.Abstractions;
using System;

namespace DalvoNo.Models.SyncMirror
{
    // ==================== Produit Parapharmacie (miroir serveur) ====================
    // Renommer une propriété = casser la synchronisation.

    /// <summary>Valeur d'attribut dynamique d'un produit parapharmacie.</summary>
    public class ParapharmacieAttributValeur : IPKable<int>, Sync.Library.Interfaces.ISyncEntity<int>
    {
        /// <summary>
        /// Guid of the owning Parapharmacie, matching that entity's key type.
        /// </summary>
        public System.Guid ParapharmacieId { get; set; }
        /// <summary>
        /// Which value column is used follows the definition's TypeDonnee; the other columns stay
        /// null.
        /// </summary>
        public int AttributDefinitionId { get; set; }
        public AttributDefinition? AttributDefinition { get; set; }

        /// <summary>Valeur textuelle.</summary>
        public string? ValeurTexte { get; set; }
        /// <summary>Valeur numérique (pour les attributs numériques uniquement).</summary>
        public decimal? ValeurNumerique { get; set; }
        /// <summary>Valeur booléenne (pour les attributs booléens uniquement).</summary>
        public bool? ValeurBooleenne { get; set; }
        /// <summary>
        /// Sync fields shared with every mirrored entity.
        /// </summary>
        public DateTime LastModified { get; set; }
        public bool IsDeleted { get; set; }
        public long Version { get; set; }
        public bool IsSync { get; set; }
        public int Id { get; set; }
    }
}
