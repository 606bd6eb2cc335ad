using DalvoNo.Core.Security.Services;
using Prism.Mvvm;
using DalvoNo.Messaging.Core.Interfaces;

namespace DalvoNo.Models
{
    /// <summary>
    /// Per-workstation settings object serving both the application and the messaging layer. Only
    /// IsMultiUserMode raises change notification, so bindings on the other properties will not
    /// refresh on assignment.
    /// </summary>
    public class ApplicationSettings : BindableBase, IApplicationSettings, IMessagingSettings
    {
        public string PreferredMessagingProvider { get; set; } = "Telegram";

        public string TelegramToken { get; set; }
        public string DiscordToken { get; set; }

        /// <summary>
        /// Messaging providers read this as the retry limit; 0 means no retry is configured here.
        /// </summary>
        public int MaxRetries { get; set; } = 5; // Par défaut 5

        /// <summary>
        /// Initialised from the constant declared below, so an empty or absent stored value falls
        /// back to that address.
        /// </summary>
        public string SyncApiUrl { get; set; } = DefaultSyncApiUrl;
        public string SyncApiUsername { get; set; }
        public string SyncApiPassword { get; set; }

        // Apprentissage Chifa
        public string ChifaServerName { get; set; }
        public string ChifaDbConnection { get; set; }
        public string? ChifaApiCnasUrl { get; set; }
        public string? ChifaHistoriqueSoapUrl { get; set; }

        // Assignation des imprimantes par type de document (null = imprimante par défaut)
        public string? ImprimanteCodeBarre { get; set; }
        public string? ImprimanteA4 { get; set; }
        public string? ImprimantePreparations { get; set; }
        public string? ImprimanteTicket { get; set; }

        /// <summary>
        /// The only setting routed through SetProperty, because the UI reacts live to switching
        /// between single-user and multi-user mode.
        /// </summary>
        private bool isMultiUserMode;
        public bool IsMultiUserMode { get => isMultiUserMode; set => SetProperty(ref isMultiUserMode, value); }

        public string QuickActionKeys { get; set; }

        /// <summary>
        /// A const is compiled into callers, so changing it requires rebuilding any assembly that
        /// references it.
        /// </summary>
        public const string DefaultSyncApiUrl = "https://sync.pharmacy-sync.example";

        // Position de la bulle flottante Mes tâches
        public double? MesTachesLeft { get; set; }
        public double? MesTachesTop { get; set; }

        // ── Paramétrage Centrale d'Achat ──
        public Guid? CentraleFournisseurId { get; set; }
        public int? CentraleCouvertureJours { get; set; }
        public bool CentraleDeduireEquivalents { get; set; } = false;
        public bool CentraleSignalerPaliers { get; set; } = true;
        public bool CentraleAnticiperSaison { get; set; } = false;
        public decimal? CentraleBudgetJour { get; set; }
        public bool CentraleArrondiJuste { get; set; } = false;
        public int? CentraleJoursStockSaison { get; set; }
        public int? CentraleJoursAvantPic { get; set; }
        public bool CentraleUnSeulGrossiste { get; set; } = false;

        // ── Zoom d'affichage (mémorisé par poste : champ non synchronisé) ──
        public double UiZoom { get; set; } = 1.0;

        // ── Premier démarrage guidé ──
        public bool PremierDemarrageFormationFaite { get; set; } = false;
        public bool PremierDemarrageVideoVue { get; set; } = false;
        /// <summary>
        /// Index of the current lesson in the guided first start; 0 means none has started.
        /// </summary>
        public int PremierDemarrageLecon { get; set; } = 0;
        public bool PremierDemarrageMasque { get; set; } = false;
        public string PremierDemarrageVideoUrl { get; set; }
        public string PremierDemarrageConfigUrl { get; set; }

        // ── Apparence (mémorisée par poste : champ non synchronisé) ──
        // "Light" | "Dark"
        public string Theme { get; set; } = "Light";
        // Bulles d'aide (tooltips) désactivées : identifiants séparés par des ";"
        // Chaîne vide = toutes les bulles actives
        public string BullesDesactivees { get; set; } = "";

        // Couleur d'accent : "Vert" (défaut) | "Bleu" | "Violet" | "Orange" | "Rouge"
        public string ThemeAccent { get; set; } = "Vert";
    }
}
