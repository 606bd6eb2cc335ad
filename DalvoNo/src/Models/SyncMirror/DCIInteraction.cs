/*
 * Records an interaction between two DCI entries by their ids. It holds a severity, a context, and
 * free text for the description, mechanism, clinical consequence, advice, alternative and minimum
 * delay. Scalar fields notify through SetProperty, but the two navigation properties and the sync
 * fields do not.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;
using System;

namespace DalvoNo.Models.SyncMirror
{
    // ==================== Dictionnaire DCI (miroir serveur) ====================
    // Renommer une propriété = casser la synchronisation.

    /// <summary>Interaction médicamenteuse entre deux DCI</summary>
    public class DCIInteraction : BindableBase, IPKable<int>, Sync.Library.Interfaces.ISyncEntity<int>
    {
        private int id;
        private int dciaId;
        private int dcibId;
        private InteractionSeverity severity;
        private string description = string.Empty;
        private string mecanisme = string.Empty;
        private string consequenceClinique = string.Empty;
        private string conduiteATenir = string.Empty;
        private string alternative = string.Empty;
        private string delaiRespectMin = string.Empty;
        private ContexteInteraction contexte;
        private string? sourceEnrichissement;

        public int Id { get => id; set => SetProperty(ref id, value); }
        [System.ComponentModel.DataAnnotations.Required]
        public int DCIAId { get => dciaId; set => SetProperty(ref dciaId, value); }
        /// <summary>
        /// Navigation to the first DCI. It is nullable and stays null until loaded or assigned,
        /// separately from DCIAId.
        /// </summary>
        public DCI? DCIA { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        public int DCIBId { get => dcibId; set => SetProperty(ref dcibId, value); }
        public DCI? DCIB { get; set; }
        public InteractionSeverity Severity { get => severity; set => SetProperty(ref severity, value); }
        [System.ComponentModel.DataAnnotations.Required]
        [SearchUI(nameof(Description))]
        public string Description { get => description; set => SetProperty(ref description, value); }
        [SearchUI("Mécanisme")]
        public string Mecanisme { get => mecanisme; set => SetProperty(ref mecanisme, value); }
        [SearchUI("Conséquence")]
        public string ConsequenceClinique { get => consequenceClinique; set => SetProperty(ref consequenceClinique, value); }
        /// <summary>
        /// Starts as an empty string, which [Required] rejects by default, the same as Description;
        /// both must be filled before validation passes.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        public string ConduiteATenir { get => conduiteATenir; set => SetProperty(ref conduiteATenir, value); }
        public string Alternative { get => alternative; set => SetProperty(ref alternative, value); }
        /// <summary>
        /// Kept as free text, not as a number of days or a TimeSpan.
        /// </summary>
        public string DelaiRespectMin { get => delaiRespectMin; set => SetProperty(ref delaiRespectMin, value); }
        public ContexteInteraction Contexte { get => contexte; set => SetProperty(ref contexte, value); }

        /// <summary>Source de l'enrichissement</summary>
        public string? SourceEnrichissement { get => sourceEnrichissement; set => SetProperty(ref sourceEnrichissement, value); }

        public DateTime LastModified { get; set; }
        public bool IsDeleted { get; set; }
        public long Version { get; set; }
        public bool IsSync { get; set; }
    }
}
