/*
 * Holds one DCI reference entry copied from the server. It covers dosing and food-interaction
 * text, prescription rules, safety enums for each population, storage and prescription limits,
 * controlled-substance flags, free-text lists, and enrichment and pharmacist-validation stamps.
 * Scalar fields go through BindableBase.SetProperty, so a bound view is notified of each change.
 * The seven lists and the four sync fields are plain auto-properties and raise no notification.
 * Search attributes expose Code, Nom and ValidePharmacien with their display headings.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;
using System;
using System.Collections.Generic;

namespace DalvoNo.Models.SyncMirror
{
    // ==================== Dictionnaire DCI (miroir serveur) ====================
    // Renommer une propriété = casser la synchronisation.

    /// <summary>Dénomination Commune Internationale de référence</summary>
    public class DCI : BindableBase, IPKable<int>, Sync.Library.Interfaces.ISyncEntity<int>
    {
        private int id;
        private string code = string.Empty;   // 10 max
        private string nom = string.Empty;    // 300 max
        /// <summary>
        /// New instances start with these two readable default texts rather than empty strings, so
        /// an entry that was never filled in still shows something.
        /// </summary>
        private string posologie = "Consulter le RCP";
        private string interactionsAlimentaires = "Aucune significative";
        /// <summary>
        /// Each enum field starts at its type's zero value, whichever member that is, until a value
        /// is assigned.
        /// </summary>
        private ModeAdministration modeAdministration;
        /// <summary>
        /// Defaults to true, so a new entry requires a prescription until set otherwise.
        /// </summary>
        private bool necessiteOrdonnance = true;
        private DureeTraitement dureeTraitementTypique;
        private InteractionAlcool interactionsAlcool;
        private Grossesse grossesse;
        private Allaitement allaitement;
        private Pediatrie pediatrie;
        private SujetAge sujetAge;
        private InsuffisanceAdaptation insuffisanceRenale;
        private InsuffisanceAdaptation insuffisanceHepatique;
        private Conservation conservation;
        private int? pediatrieAgeMinMois;
        private int? tempConservationMin;
        private int? tempConservationMax;
        private int? dureeOrdonnanceMaxJours;
        private int? delaiRenouvellementJours;
        private bool estStupefiant;
        private bool estPsychotrope;
        private ListePsychotrope? listePsychotrope;
        private string? sourceEnrichissement;
        private DateTime? dateEnrichissement;
        private bool enrichissementValide;
        private bool validePharmacien;
        private DateTime? dateValidation;

        /// <summary>
        /// SetProperty stores the value and raises PropertyChanged only when it differs from the
        /// current one; setting the same value again notifies nothing.
        /// </summary>
        public int Id { get => id; set => SetProperty(ref id, value); }
        /// <summary>
        /// Required, at most 10 characters, and shown in search under the heading Code.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.MaxLength(10)]
        [SearchUI(nameof(Code))]
        public string Code { get => code; set => SetProperty(ref code, value); }
        /// <summary>
        /// Required, up to 300 characters, and listed in search under the heading DCI rather than
        /// Nom.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.MaxLength(300)]
        [SearchUI("DCI")]
        public string Nom { get => nom; set => SetProperty(ref nom, value); }
        public string Posologie { get => posologie; set => SetProperty(ref posologie, value); }
        public string InteractionsAlimentaires { get => interactionsAlimentaires; set => SetProperty(ref interactionsAlimentaires, value); }

        public ModeAdministration ModeAdministration { get => modeAdministration; set => SetProperty(ref modeAdministration, value); }
        public bool NecessiteOrdonnance { get => necessiteOrdonnance; set => SetProperty(ref necessiteOrdonnance, value); }

        public DureeTraitement DureeTraitementTypique { get => dureeTraitementTypique; set => SetProperty(ref dureeTraitementTypique, value); }
        public InteractionAlcool InteractionsAlcool { get => interactionsAlcool; set => SetProperty(ref interactionsAlcool, value); }
        public Grossesse Grossesse { get => grossesse; set => SetProperty(ref grossesse, value); }
        public Allaitement Allaitement { get => allaitement; set => SetProperty(ref allaitement, value); }
        public Pediatrie Pediatrie { get => pediatrie; set => SetProperty(ref pediatrie, value); }
        public SujetAge SujetAge { get => sujetAge; set => SetProperty(ref sujetAge, value); }
        public InsuffisanceAdaptation InsuffisanceRenale { get => insuffisanceRenale; set => SetProperty(ref insuffisanceRenale, value); }
        public InsuffisanceAdaptation InsuffisanceHepatique { get => insuffisanceHepatique; set => SetProperty(ref insuffisanceHepatique, value); }
        public Conservation Conservation { get => conservation; set => SetProperty(ref conservation, value); }

        /// <summary>
        /// These limits are nullable, so an unknown value stays null instead of reading as 0; the
        /// two storage bounds can each be set on their own.
        /// </summary>
        public int? PediatrieAgeMinMois { get => pediatrieAgeMinMois; set => SetProperty(ref pediatrieAgeMinMois, value); }
        public int? TempConservationMin { get => tempConservationMin; set => SetProperty(ref tempConservationMin, value); }
        public int? TempConservationMax { get => tempConservationMax; set => SetProperty(ref tempConservationMax, value); }
        public int? DureeOrdonnanceMaxJours { get => dureeOrdonnanceMaxJours; set => SetProperty(ref dureeOrdonnanceMaxJours, value); }
        public int? DelaiRenouvellementJours { get => delaiRenouvellementJours; set => SetProperty(ref delaiRenouvellementJours, value); }

        public bool EstStupefiant { get => estStupefiant; set => SetProperty(ref estStupefiant, value); }
        public bool EstPsychotrope { get => estPsychotrope; set => SetProperty(ref estPsychotrope, value); }
        /// <summary>
        /// Nullable and set independently of EstPsychotrope; the class itself keeps no link between
        /// the two.
        /// </summary>
        public ListePsychotrope? ListePsychotrope { get => listePsychotrope; set => SetProperty(ref listePsychotrope, value); }

        /// <summary>
        /// The lists are plain auto-properties: adding items or replacing a list raises no
        /// PropertyChanged, so a bound view is not refreshed by these members.
        /// </summary>
        public List<string> IndicationsTherapeutiques { get; set; } = new();
        public List<string> Contraindications { get; set; } = new();
        public List<string> PrecautionsEmploi { get; set; } = new();
        public List<string> EffetsIndesirablesFrequents { get; set; } = new();
        public List<string> EffetsIndesirablesGraves { get; set; } = new();
        public List<string> Surveillance { get; set; } = new();
        public List<string> Sources { get; set; } = new();

        /// <summary>Source de cet enrichissement.</summary>
        public string? SourceEnrichissement { get => sourceEnrichissement; set => SetProperty(ref sourceEnrichissement, value); }
        /// <summary>Date d'enrichissement.</summary>
        public DateTime? DateEnrichissement { get => dateEnrichissement; set => SetProperty(ref dateEnrichissement, value); }
        /// <summary>Indique si l'enrichissement a été validé.</summary>
        public bool EnrichissementValide { get => enrichissementValide; set => SetProperty(ref enrichissementValide, value); }

        /// <summary>
        /// Searchable under the heading Validé. DateValidation below is a separate field and is not
        /// set by this class when the flag changes.
        /// </summary>
        [SearchUI("Validé")]
        public bool ValidePharmacien { get => validePharmacien; set => SetProperty(ref validePharmacien, value); }
        public DateTime? DateValidation { get => dateValidation; set => SetProperty(ref dateValidation, value); }
        /// <summary>
        /// Sync bookkeeping required by ISyncEntity&lt;int&gt;. As plain auto-properties, these
        /// fields raise no change notification.
        /// </summary>
        public DateTime LastModified { get; set; }
        public bool IsDeleted { get; set; }
        public long Version { get; set; }
        public bool IsSync { get; set; }
    }
}
