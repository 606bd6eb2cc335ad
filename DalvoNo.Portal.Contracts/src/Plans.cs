/*
 * Two static classes hold string constants, one for the plan feature keys grouped by theme and one
 * for the level values a feature can take. Each value is a lowercase, hyphenated literal, so any
 * code that compares or stores these keys and levels must use exactly these spellings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts;

/// <summary>
/// Catalogue des clés de fonctionnalités pour les plans DalvoNo.
/// Ces clés doivent correspondre exactement à celles stockées en base de données.
/// </summary>
public static class PlanFeatureKeys
{
    // ===== Quantitatives / techniques =====
    public const string IaScans = "ia-scans";
    public const string BiHistorique = "bi-historique";
    public const string MobileWeb = "mobile-web";
    /// <summary>
    /// AccesMobile and AccesWeb are separate keys from MobileWeb, each with its own literal.
    /// </summary>
    public const string AccesMobile = "acces-mobile";
    public const string AccesWeb = "acces-web";
    public const string MultiOfficines = "multi-officines";

    // ===== Intégrations / communication =====
    public const string Telegram = "telegram";

    // ===== Configuration / capacité =====
    public const string Centrale = "centrale";
    public const string Employes = "employes";
    public const string Echanges = "echanges";
    public const string Support = "support";

    // ===== Recherche / notifications =====
    public const string RechercheAvancee = "recherche-avancee";
    public const string NotificationsPush = "notifications-push";
    public const string RapportActivite = "rapport-activite";

    // ===== Statistiques / analyse =====
    public const string StatsCa = "stats-ca";
    public const string StatsBenefice = "stats-benefice";
    public const string StatsGraphes = "stats-graphes";
    public const string Comptabilite = "comptabilite";
    public const string StockFournisseur = "stock-fournisseur";

    // ===== Export / rapports =====
    public const string RapportsPdf = "rapports-pdf";
    public const string ExportDonnees = "export-donnees";

    // ===== CHIFA =====
    public const string ChifaMajoration = "chifa-majoration";
    /// <summary>
    /// Every CHIFA key shares the "chifa-" prefix followed by its own suffix.
    /// </summary>
    public const string ChifaRejets = "chifa-rejets";
    public const string ChifaBordereaux = "chifa-bordereaux";
    public const string ChifaStats = "chifa-stats";

    // ===== Sécurité / gestion avancée =====
    public const string Peremption = "peremption";
    public const string InteractionsDci = "interactions-dci";
    public const string ProduitPhoto = "produit-photo";
    public const string RolesPermissions = "roles-permissions";
    public const string TracabiliteEmploye = "tracabilite-employe";

    // ===== Boutique =====
    public const string Boutique = "boutique";
}

/// <summary>
/// Niveaux de features possibles pour un plan.
/// </summary>
public static class PlanFeatureNiveaux
{
    public const string Base = "base";
    public const string Etendu = "etendu";
    public const string Toutes = "toutes";
    public const string Decouverte = "decouverte";
    public const string Active = "active";
    public const string Illimitee = "illimitee";
    /// <summary>
    /// The literals for TroisMois and DouzeMois begin with digits ("3-mois", "12-mois"), so the
    /// value cannot be derived from the member name.
    /// </summary>
    public const string TroisMois = "3-mois";
    public const string DouzeMois = "12-mois";
    public const string Complet = "complet";
    /// <summary>
    /// Illimite and Illimitee are two distinct values that differ only by the final "e". A string
    /// comparison treats them as different levels.
    /// </summary>
    public const string Illimite = "illimite";
    /// <summary>
    /// Aucun is a level value of its own, held as the literal "aucun" like the others.
    /// </summary>
    public const string Aucun = "aucun";
}
