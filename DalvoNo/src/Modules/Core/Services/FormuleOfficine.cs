using System;
using System.Collections.Generic;
using System.Windows;
using DalvoNo.Core.Licensing;
using DalvoNo.Core.Security.Services;

namespace DalvoNo.Modules.Core.Services;

/// <summary>
/// Décision de disponibilité d'une fonctionnalité à partir de l'<b>identité de la licence</b>.
/// La lecture de la licence est injectable (<see cref="LireValeur"/>).
/// </summary>
public static class FormuleOfficine
{
    /// <summary>
    /// Lecture de la licence, injectable pour les tests (production : <see cref="DalvoNo.Core.Licensing.LicenceFeatures"/>).
    /// </summary>
    internal static Func<string, string?> LireValeur = LicenceFeatures.Valeur;
    // Valeurs d'EXCLUSION ; toute autre valeur, ou l'absence de valeur, = inclus.
    private static readonly string[] ValeursExclusion = ["aucun", "aucune", "non", "exclu", "exclue", "0", "false"];

    /// <summary>
    /// Section « mises-a-jour » du jeton : à valeur d'exclusion, l'officine n'a pas droit
    /// aux mises à jour.
    /// </summary>
    public const string CleMisesAJour = "mises-a-jour";

    /// <summary>Date de fin éventuelle du droit aux mises à jour : <c>yyyy-MM-dd</c>, optionnelle.</summary>
    public const string CleMisesAJourJusquAu = "mises-a-jour-jusqu-au";

    /// <summary>Section « employes » du jeton : gestion multi-employés.</summary>
    public const string CleEmployes = "employes";

    /// <summary>Message des refus par licence à la connexion des employés.</summary>
    public const string MessagePinEmployeHorsFormule = "Votre formule ne comprend pas la gestion des employés : seul le titulaire se connecte.";
    public const string MessageEchangesEnLigne = "Votre formule n'inclut pas les échanges en ligne entre officines.\nLes échanges hors ligne et les pharmacies partenaires restent disponibles.";

    /// <summary>
    /// Message de la Centrale des commandes ouverte en découverte (consultation seule).
    /// </summary>
    public const string MessageCentraleDecouverte = "Votre formule inclut la Centrale des commandes en découverte (consultation seule).\nPassez à une formule supérieure pour valider et suivre vos commandes.";

    /// <summary>Gardes UI des paliers : feature du jeton → identifiants d'écran rattachés.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> EcransParFeature =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            // Gestion des employés : option « employes ».
            ["employes"] = ["Employes", "FichesPaie", "Conges", "EmploiDuTemps", "Taches"],
            // Gestion des rôles et permissions : option « roles-permissions ».
            ["roles-permissions"] = ["RolePermission"],
            // Statistiques des employés : option « tracabilite-employe ».
            ["tracabilite-employe"] = ["StatistiquesEmployes"],
            // Statistiques chiffre d'affaires : option « stats-ca » + dérivés.
            ["stats-ca"] = ["ChiffreAffaire", "StatsDetails", "StatistiquesComparaisonMois", "StatistiquesControles", "StatistiquesAssortiment", "StatistiquesClientsFournisseurs", "StatistiquesBoitesVendues"],
            // Statistiques bénéfice : option « stats-benefice ».
            ["stats-benefice"] = ["Benefice"],
            // Graphes et analyses : option « stats-graphes ».
            ["stats-graphes"] = ["Statistiques", "StatistiquesAnalyse"],
            // Statistiques comptabilité : option « comptabilite ».
            ["comptabilite"] = ["StatistiquesComptabilite", "StatistiquesBalance", "StatistiquesTresorerie"],
            // Gestion des stocks : option « stock-fournisseur » + dérivés.
            ["stock-fournisseur"] = ["StockFournisseur", "StockNonPaye", "DettesFournisseurs", "StatistiquesStock", "RepartitionAchats", "StatistiquesMargesEntrees", "StatistiquesAnalyseAchats"],
            // Chifa : option « chifa-stats » + dérivés (factures + journaux associés, bénéficiaires, cumuls & projections).
            ["chifa-stats"] = ["ChifaStatistiques", "FacturesJournal", "FacturesCmJournal", "BeneficiairesJournal", "MedicamentCatalogue", "ClientsChroniques", "ChroniquesNonRevenus", "ProjectionsChroniques"],
            // Chifa : option « chifa-bordereaux » + dérivés.
            ["chifa-bordereaux"] = ["BordereauxJournal", "RapprochementCnas"],
            // Rejets CNAS : option « chifa-rejets ».
            ["chifa-rejets"] = ["RejetsChifa"],
            // Péremption : option « peremption ».
            ["peremption"] = ["LotsProchePeremption"],
            // Interactions DCI Vidal : option « interactions-dci ».
            ["interactions-dci"] = ["DCIInteraction"],
            // Commandes en ligne (Boutique web) : option « boutique ».
            ["boutique"] = ["CommandesEnLigne"],
            // Centrale des commandes : option « centrale » + journal des commandes.
            ["centrale"] = ["CentraleCommandes", "CommandesJournal"]
        };

    /// <summary>
    /// The reverse index is built once, on first use, from EcransParFeature. If one screen were
    /// listed under two features, the feature enumerated last would win.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> FeatureParEcran = new(() =>
    {
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (feature, ecrans) in EcransParFeature)
        {
            foreach (var ecran in ecrans)
            {
                // Assigning by indexer rather than Add means a duplicate screen name overwrites
                // the entry instead of throwing. Lookups ignore case, so "employes" and "Employes"
                // are the same key.
                index[ecran] = feature;
            }
        }
        return index;
    });

    /// <summary>Feature à laquelle une ressource (navigation) appartient, sinon null (non concernée par les paliers).</summary>
    public static string? FeatureDeRessource(string? ressource) =>
        ressource is not null && FeatureParEcran.Value.TryGetValue(ressource, out var feature) ? feature : null;

    /// <summary>True si la ressource relève d'une fonctionnalité exclue par la formule.</summary>
    public static bool RessourceExclue(string? ressource)
    {
        // A resource outside every tier mapping yields null here and is never excluded. Only
        // screens listed in EcransParFeature can be blocked by the licence.
        var feature = FeatureDeRessource(ressource);
        return feature is not null && !Inclut(feature);
    }

    /// <summary>
    /// Only "pdf" (any case) maps to "rapports-pdf". Every other format, including an empty or
    /// unknown one, is gated by "export-donnees".
    /// </summary>
    public static string FeatureDeFormatExport(string format) =>
        string.Equals(format, "pdf", StringComparison.OrdinalIgnoreCase) ? "rapports-pdf" : "export-donnees";

    public static bool ExportAutorise(string format) => Inclut(FeatureDeFormatExport(format));

    /// <summary>Garde UI d'export : affiche le message de formule et refuse si le format est hors palier.</summary>
    public static bool ExportAutoriseAvecMessage(string format)
    {
        if (ExportAutorise(format))
        {
            return true;
        }

        var pdf = string.Equals(format, "pdf", StringComparison.OrdinalIgnoreCase);
        // The MessageBox is shown on the calling thread, so this guard must be called from the UI
        // thread.
        MessageBox.Show(
            pdf
                ? "Votre formule n'inclut pas les rapports PDF.\nPassez à une formule supérieure pour exporter en PDF."
                : "Votre formule n'inclut pas l'export des données (Excel / CSV).\nPassez à une formule supérieure pour exporter.",
            "Formule", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    /// <summary>
    /// Actions de la Centrale permises : option « centrale » incluse et différente de
    /// « decouverte » ; sinon consultation seule.
    /// </summary>
    public static bool CentraleActionsPermises() =>
        Inclut("centrale") && !string.Equals(LireValeur("centrale"), "decouverte", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Inclusion is the default. A missing key, or any value outside ValeursExclusion, counts as
    /// included. Matching ignores case and is exact, so " non" with a space is still included.
    /// </summary>
    public static bool Inclut(string cle)
    {
        var valeur = LireValeur(cle);
        return valeur is null || Array.FindIndex(ValeursExclusion, v => v.Equals(valeur, StringComparison.OrdinalIgnoreCase)) < 0;
    }

    /// <summary>Date plancher de l'horizon d'historique BI portée par la licence (clé "bi-historique", valeurs 3-mois/12-mois), ou null si non portée.</summary>
    public static DateTime? DatePlancherBi()
    {
        // Any other value, or a missing key, returns null, which means no floor. The floor is
        // computed from today's date each call, so it moves daily.
        return LireValeur("bi-historique")?.ToLowerInvariant() switch
        {
            "3-mois" => DateTime.Today.AddMonths(-3),
            "12-mois" => DateTime.Today.AddMonths(-12),
            _ => null
        };
    }

    public static DateTime? ClampDuBi(DateTime? du)
    {
        var plancher = DatePlancherBi();
        if (plancher is null)
        {
            return du;
        }

        // Example: with "3-mois" and a start date of one year ago, the start is raised to today
        // minus 3 months. A null start also becomes the floor instead of staying open-ended.
        return (du is null || du.Value < plancher.Value) ? plancher : du;
    }

    /// <summary>True si le droit aux mises à jour est porté par la licence active à la date du jour.</summary>
    public static bool MisesAJourIncluses => MisesAJourInclusesAu(DateTime.Today);

    /// <summary>
    /// Décision à une date donnée : section incluse ET, si une date de fin est portée,
    /// date-jour sur ou antérieure à cette date (bornes incluses).
    /// </summary>
    public static bool MisesAJourInclusesAu(DateTime aujourdhui) =>
        Inclut(CleMisesAJour)
        && (FinMisesAJour() is not { } fin || fin >= aujourdhui.Date);

    /// <summary>Date de fin du droit aux mises à jour portée par la licence (« mises-a-jour-jusqu-au », <c>yyyy-MM-dd</c>), ou null si absente, vide ou mal formée.</summary>
    public static DateTime? FinMisesAJour() =>
        DateTime.TryParseExact(LireValeur(CleMisesAJourJusquAu), "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var a)
            ? a.Date
            : null;

    /// <summary>
    /// Gestion des employés incluse : section "employes" du jeton.
    /// </summary>
    public static bool EmployesInclus => Inclut(CleEmployes);

    /// <summary>Échanges en ligne entre officines : option « echanges » du jeton ; à valeur d'exclusion → refusés.</summary>
    public static bool EchangesEnLigneInclus => Inclut("echanges");
}
