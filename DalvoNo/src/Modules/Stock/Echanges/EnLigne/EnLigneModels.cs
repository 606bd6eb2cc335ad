using System.Text.Json.Serialization;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.Echanges.EnLigne;

/// <summary>
/// Une ligne de transfert telle qu'elle doit circuler sur le portail : auto-suffisante, sans aucun identifiant
/// local. Les produits voyagent par le CODE-BARRES (l'identité commune aux deux côtés), jamais par l'Id local.
/// </summary>
public record EchangeLigneTransfert(
    Guid ProduitId,
    string CodeBarreProduit,
    string NomProduit,
    string NumLot,
    DateTime? DatePeremption,
    decimal Qte,
    decimal PrixHt,
    decimal PrixAchatTtc,
    decimal Ppa,
    decimal Tva,
    decimal Shp,
    decimal PrixVente,
    string TypeBonus,
    decimal ValeurBonus,
    decimal TotalNetLigne)
{
    /// <summary>Affichage du bonus, calculé localement (le portail ne connaît pas le nom). Jamais sérialisé.</summary>
    [JsonIgnore]
    public string BonusAffichage => ValeurBonus > 0 && !string.IsNullOrEmpty(TypeBonus)
        ? TypeBonus switch
        {
            "Ristourne" => $"Ristourne {ValeurBonus:0.##}",
            "UG_Pourcent" => $"UG % {ValeurBonus:0.##}",
            "UG_Qte" => $"UG Qté {ValeurBonus:0.##}",
            _ => $"{TypeBonus} {ValeurBonus:0.##}"
        }
        : "—";
}

/// <summary>
/// Supprimer un échange ici le fait disparaître pendant que le portail et le partenaire le voient toujours : le
/// document se reconstruirait au prochain enregistrement en écrasant la suppression. Les statuts d'ENVOI
/// (EnAttenteEnvoi / EnAttente) et « Accepté » bloquent ; les autres non.
///
/// Les DEUX côtés sont couverts, charge inversée comme pour l'enregistrement : le côté réception (un échange reçu
/// accepté a fait sortir la marchandise du stock du partenaire, mutation + solde atomiques) bloque.
/// </summary>
public static class SuppressionEchange
{
    /// <summary>Côté brouillon : null sans transfert portail ou pour un statut qui ne bloque pas.</summary>
    public static string? MotifBlocageEnvoi(StatutTransfertPortail? statut) => statut switch
    {
        StatutTransfertPortail.EnAttenteEnvoi =>
            "Cet échange est en cours de transmission au partenaire.\n\n"
            + "Attendez quelques secondes que la transmission aboutisse, puis utilisez « Annuler l'envoi » avant de le supprimer.",
        StatutTransfertPortail.EnAttente =>
            "Cet échange est en attente de validation par le partenaire.\n\n"
            + "Utilisez d'abord « Annuler l'envoi » : sinon le stock reviendrait ici pendant que le partenaire peut "
            + "encore l'accepter et le faire entrer chez lui — la marchandise existerait en double.",
        StatutTransfertPortail.Acceptee =>
            "Le partenaire a accepté cet échange : la marchandise est entrée dans SON stock et le solde d'échange "
            + "en tient compte.\n\nCe document ne peut plus être supprimé.",
        _ => null
    };

    /// <summary>Côté réception : null pour un échange manuel (aucun transfert portail). Un échange reçu accepté est
    /// l'entrée miroir d'une sortie partenaire ; le supprimer fait normalement l'objet d'un message dédié.</summary>
    public static string? MotifBlocageReception(Guid? transfertPortailId, bool suppression) => transfertPortailId is null
        ? null
        : "Cet échange reçu provient d'une transmission en ligne que vous avez acceptée : la marchandise est sortie du "
          + "stock du partenaire et son solde en tient compte.\n\n"
          + (suppression
              ? "Le supprimer ferait disparaître ce stock ici sans rien rendre au partenaire, et les deux soldes "
                + "d'échange ne concorderaient plus."
              : "Ses lignes et ses totaux reflètent ce que le partenaire a réellement envoyé. Les modifier ici ferait "
                + "diverger les deux soldes d'échange.")
          + "\n\nPour corriger, convenez d'un échange en sens inverse avec le partenaire.";
}

/// <summary>Carte d'un partenariat noué avec une pharmacie.</summary>
public partial record PartenariatPortailInfo(
    PartenariatPortailSet Partenariat,
    int? PartenaireLocalId,
    string? PartenaireLocalNom)
{
    /// <summary>Une pharmacie partenaire locale est déjà liée à ce partenariat.</summary>
    public bool EstLie => Partenariat.EstDejaLie;

    /// <summary>Partenariat actif mais pas encore raccroché à un fournisseur du carnet : l'utilisateur doit lier.</summary>
    public bool EstALier => Partenariat.Statut == "Accepte" && !EstLie;

    /// <summary>Libellé court du statut : « À LIER » signifie que rien ne passe tant que ce n'est pas fait.</summary>
    public string StatutAffichage => Partenariat.Statut switch
    {
        "Accepte" when !EstLie => "Actif — À LIER",
        "Accepte" => "Actif — lié",
        "EnAttente" when Partenariat.EstDemandeur => "Invitation envoyée",
        "EnAttente" => "Vous invite",
        "Refuse" => "Refusé",
        "Revoque" => "Révoqué",
        _ => Partenariat.Statut
    };
}

/// <summary>
/// Un échange prêt à partir vers le portail, construit depuis une sortie locale.
/// </summary>
public record EchangePushLocal(
    int SortieLocaleId,
    Guid DestinatairePortalPharmacieId,
    string Reference,
    DateTime DateDocument,
    decimal TotalNet,
    decimal TotalRemise,
    IReadOnlyList<EchangeLigneTransfert> Lignes);
