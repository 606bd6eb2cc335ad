/*
 * Translates notification settings between the local model enums and the mobile contract enums,
 * and lists every rule that can be set remotely along with its title, description and form flags.
 * Rule types can be translated in two ways: a nullable form for callers that skip types the
 * contract lacks, and a throwing form that reports the business error "regle_inconnue". Targets
 * and report periodicities never throw. Instead, any value without an arm of its own falls back to
 * Autre or Quotidien. LibelleMotif reads a cash operation reason's label by reflection, taking the
 * Display attribute's Name and otherwise the enum member's name, then trims it.
 */
using System.ComponentModel.DataAnnotations;
using DalvoNo.Models;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Le catalogue des règles que la télécommande propose de régler à distance.
///
/// <para>Ressource <c>NotificationsConfiguration</c>. Un type absent d'ici ne se règle
/// pas depuis la télécommande.</para>
/// </summary>
internal static class CatalogueRegles
{
    /// <summary>Clé de catalogue.</summary>
    internal const string Ressource = "NotificationsConfiguration";

    /// <summary>
    /// Type qui se règle au niveau du poste plutôt que pour une cible.
    /// </summary>
    internal static bool EstReglageLocal(TypeRegleNotification t) => t is
        TypeRegleNotification.AvisMedicalRepondu or
        TypeRegleNotification.OrdonnanceNonImportee;

    /// <summary>
    /// Le nom AFFICHÉ d'un motif d'opération de caisse — l'ATTRIBUT
    /// [Display], à défaut le nom de l'énumération.
    /// </summary>
    internal static string LibelleMotif(MotifOperationCaisse motif) =>
        (motif.GetType()
            .GetField(motif.ToString())?
            .GetCustomAttributes(typeof(DisplayAttribute), false)
            .Cast<DisplayAttribute>()
            .FirstOrDefault()?.Name
            ?? motif.ToString()).Trim();

    /// <summary>Type de règle côté contrat mobile, ou null s'il n'y est pas exposé.</summary>
    internal static TypeRegleNotificationMobile? TryVersContrat(TypeRegleNotification t) => t switch
    {
        TypeRegleNotification.ClotureCaisse => TypeRegleNotificationMobile.ClotureCaisse,
        TypeRegleNotification.InstanceChifa => TypeRegleNotificationMobile.InstanceChifa,
        TypeRegleNotification.Rupture => TypeRegleNotificationMobile.Rupture,
        TypeRegleNotification.MouvementProduitSuivi => TypeRegleNotificationMobile.MouvementProduitSuivi,
        TypeRegleNotification.LectureCarteAssur => TypeRegleNotificationMobile.LectureCarteAssuré,
        TypeRegleNotification.ArticleSaisiManuellement => TypeRegleNotificationMobile.ArticleSaisiManuellement,
        TypeRegleNotification.Rapport => TypeRegleNotificationMobile.Rapport,
        TypeRegleNotification.OperationCaisse => TypeRegleNotificationMobile.OperationCaisse,
        TypeRegleNotification.BordereauRegle => TypeRegleNotificationMobile.BordereauRegle,
        TypeRegleNotification.AvisMedicalRepondu => TypeRegleNotificationMobile.AvisMedicalRepondu,
        TypeRegleNotification.OrdonnanceNonImportee => TypeRegleNotificationMobile.OrdonnanceNonImportee,
        _ => null
    };

    /// <summary>
    /// Throwing counterpart of TryVersContrat: a null result becomes an ErreurMetierException with
    /// code "regle_inconnue" and the local type in the message. Every type listed in Tout has an
    /// arm in TryVersContrat, so converting a catalogue entry cannot throw. Only a local type
    /// outside those eleven reaches the exception. Callers that would rather skip unexposed types
    /// than fail should use TryVersContrat.
    /// </summary>
    internal static TypeRegleNotificationMobile VersContrat(TypeRegleNotification t) =>
        TryVersContrat(t)
        ?? throw new ErreurMetierException("regle_inconnue", $"Règle inconnue de ce poste : {t}.");

    /// <summary>
    /// Inverse of TryVersContrat, with the same eleven pairs read backwards. The mobile member
    /// LectureCarteAssuré maps to the local LectureCarteAssur even though the two are spelled
    /// differently. Unlike the forward direction, there is no nullable variant here. Any mobile
    /// value without an arm, such as an undefined integer cast to the enum, throws the same
    /// "regle_inconnue" error.
    /// </summary>
    internal static TypeRegleNotification DepuisContrat(TypeRegleNotificationMobile t) => t switch
    {
        TypeRegleNotificationMobile.ClotureCaisse => TypeRegleNotification.ClotureCaisse,
        TypeRegleNotificationMobile.InstanceChifa => TypeRegleNotification.InstanceChifa,
        TypeRegleNotificationMobile.Rupture => TypeRegleNotification.Rupture,
        TypeRegleNotificationMobile.MouvementProduitSuivi => TypeRegleNotification.MouvementProduitSuivi,
        TypeRegleNotificationMobile.LectureCarteAssuré => TypeRegleNotification.LectureCarteAssur,
        TypeRegleNotificationMobile.ArticleSaisiManuellement => TypeRegleNotification.ArticleSaisiManuellement,
        TypeRegleNotificationMobile.Rapport => TypeRegleNotification.Rapport,
        TypeRegleNotificationMobile.OperationCaisse => TypeRegleNotification.OperationCaisse,
        TypeRegleNotificationMobile.BordereauRegle => TypeRegleNotification.BordereauRegle,
        TypeRegleNotificationMobile.AvisMedicalRepondu => TypeRegleNotification.AvisMedicalRepondu,
        TypeRegleNotificationMobile.OrdonnanceNonImportee => TypeRegleNotification.OrdonnanceNonImportee,
        _ => throw new ErreurMetierException("regle_inconnue", $"Règle inconnue de ce poste : {t}.")
    };

    /// <summary>
    /// Only Produit and AssureChifa have a counterpart of their own. Every other local value,
    /// including Autre, goes to the discard arm and becomes Autre, so this conversion never throws.
    /// As a result, a target type other than those two returns from a round trip through
    /// DepuisContrat as Autre.
    /// </summary>
    internal static TypeCibleNotificationMobile VersContrat(TypeCibleNotification t) => t switch
    {
        TypeCibleNotification.Produit => TypeCibleNotificationMobile.Produit,
        TypeCibleNotification.AssureChifa => TypeCibleNotificationMobile.AssureChifa,
        _ => TypeCibleNotificationMobile.Autre
    };

    /// <summary>
    /// Mirror of the target conversion above: Produit and AssureChifa come back unchanged, and any
    /// other mobile value, defined or not, becomes the local Autre without an error. A mobile
    /// client cannot cause an exception through the target type; at worst it gets the catch-all
    /// category.
    /// </summary>
    internal static TypeCibleNotification DepuisContrat(TypeCibleNotificationMobile t) => t switch
    {
        TypeCibleNotificationMobile.Produit => TypeCibleNotification.Produit,
        TypeCibleNotificationMobile.AssureChifa => TypeCibleNotification.AssureChifa,
        _ => TypeCibleNotification.Autre
    };

    /// <summary>
    /// Weekly, monthly and yearly are mapped by name. Quotidien has no arm of its own because the
    /// discard arm produces it: for example, PeriodiciteRapport.Quotidien, or an integer cast to
    /// the enum that names no member, both come out as PeriodiciteRapportMobile.Quotidien. Daily is
    /// therefore the fallback for anything unexpected.
    /// </summary>
    internal static PeriodiciteRapportMobile VersContrat(PeriodiciteRapport p) => p switch
    {
        PeriodiciteRapport.Hebdomadaire => PeriodiciteRapportMobile.Hebdomadaire,
        PeriodiciteRapport.Mensuel => PeriodiciteRapportMobile.Mensuel,
        PeriodiciteRapport.Annuel => PeriodiciteRapportMobile.Annuel,
        _ => PeriodiciteRapportMobile.Quotidien
    };

    /// <summary>
    /// Same layout in the other direction: Hebdomadaire, Mensuel and Annuel map by name, and every
    /// other mobile value, including Quotidien itself, becomes the local Quotidien. As with
    /// targets, bad input from the contract degrades to daily reports instead of being rejected.
    /// </summary>
    internal static PeriodiciteRapport DepuisContrat(PeriodiciteRapportMobile p) => p switch
    {
        PeriodiciteRapportMobile.Hebdomadaire => PeriodiciteRapport.Hebdomadaire,
        PeriodiciteRapportMobile.Mensuel => PeriodiciteRapport.Mensuel,
        PeriodiciteRapportMobile.Annuel => PeriodiciteRapport.Annuel,
        _ => PeriodiciteRapport.Quotidien
    };

    /// <summary>
    /// Toutes les règles réglables, avec leur intitulé et leur explication.
    /// </summary>
    internal static readonly IReadOnlyList<Descriptif> Tout =
    [
        new Descriptif(TypeRegleNotification.ClotureCaisse, "Clôture de caisse",
            "À chaque clôture : montant théorique, compté, écart, encaissements par mode de règlement et employé."),
        new Descriptif(TypeRegleNotification.InstanceChifa, "Nouvelle instance CHIFA",
            "Une vente CHIFA laissée en instance — l'argent de l'officine est engagé tant qu'elle n'est pas réglée."),
        new Descriptif(TypeRegleNotification.BordereauRegle, "Bordereau réglé par la CNAS",
            "Dès qu'un montant viré apparaît au suivi CNAS : montant, date, et le détail des ordonnances rejetées. Détecté par l'agent, même poste éteint."),
        new Descriptif(TypeRegleNotification.Rupture, "Rupture ou seuil de stock",
            "Quand un produit surveillé tombe à 0 ou sous son seuil. Sans seuil saisi, le point de réapprovisionnement calculé du produit est utilisé.",
            AccepteCibles: true, TypeCible: TypeCibleNotification.Produit,
            EstSeuil: true),
        new Descriptif(TypeRegleNotification.MouvementProduitSuivi, "Mouvement d'un produit surveillé",
            "Toute entrée ou sortie sur les produits choisis.",
            AccepteCibles: true, TypeCible: TypeCibleNotification.Produit),
        new Descriptif(TypeRegleNotification.LectureCarteAssur, "Carte CHIFA d'un assuré surveillé",
            "Dès que la carte d'un assuré choisi est introduite dans le lecteur.",
            AccepteCibles: true, TypeCible: TypeCibleNotification.AssureChifa),
        new Descriptif(TypeRegleNotification.ArticleSaisiManuellement, "Vente saisie à la main",
            "Ligne vendue par nom ou par prix, sans code-barres — risque de fausser le stock."),
        new Descriptif(TypeRegleNotification.Rapport, "Rapport d'activité",
            "Chiffre d'affaires, bénéfice et indices clés de la période. Envoyé par l'agent, même poste éteint.",
            EstRapport: true),
        new Descriptif(TypeRegleNotification.OperationCaisse, "Opération de caisse",
            "À chaque opération saisie à la caisse : montant, employé, poste et observation. Cochez les opérations à suivre — sans coche, toutes sont signalées.",
            EstOperationCaisse: true),
        new Descriptif(TypeRegleNotification.AvisMedicalRepondu, "Avis du contrôle médical CNAS",
            "Dès que la réponse à une demande d'avis médical arrive dans CHIFA (accord, accord partiel, rejet, convocation, ou décision modifiée) : ordonnance, bénéficiaire, médicaments accordés ou rejetés, et le téléphone du patient. Détecté par l'agent, même poste éteint."),
        new Descriptif(TypeRegleNotification.OrdonnanceNonImportee, "Ordonnance non importée",
            "Une ordonnance signée dans CHIFA qu'aucune vente DalvoNo ne porte : la CNAS sera facturée, le stock n'a pas bougé et la caisse ne l'a pas vue. Numéro, bénéficiaire, part caisse et ancienneté. Détectée par l'agent, même poste éteint.",
            AllumeeParDefaut: true)
    ];

    /// <summary>
    /// Une ligne du catalogue.
    /// </summary>
    internal record Descriptif(
        TypeRegleNotification Type,
        string Titre,
        string Description,
        bool AccepteCibles = false,
        TypeCibleNotification? TypeCible = null,
        bool EstRapport = false,
        bool EstSeuil = false,
        bool EstOperationCaisse = false,
        bool AllumeeParDefaut = false);
}
