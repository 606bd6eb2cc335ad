using DalvoNo.Models;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Correspondances entre les valeurs du poste et celles du mobile pour la
/// centrale de commandes : bonus, disponibilité et statuts.
/// </summary>
internal static class CentraleMappage
{
    /// <summary>
    /// A zero or negative bonus value sends no bonus type to the mobile, whatever the type, so for
    /// example Ristourne with 0 becomes null.
    /// </summary>
    public static TypeBonusMobile? VersBonus(TypeBonus type, decimal valeur)
        => valeur <= 0 ? null
            : type switch { TypeBonus.Remise_Pourcent => TypeBonusMobile.Pourcent, TypeBonus.UG_Pourcent => TypeBonusMobile.UG_Pourcent,
                TypeBonus.UG_Qte or TypeBonus.UG => TypeBonusMobile.UG_Qte, TypeBonus.Ristourne => TypeBonusMobile.Ristourne, _ => TypeBonusMobile.Aucun };

    /// <summary>
    /// A null or unknown mobile type maps to Remise_Pourcent, so the null sent for a zero bonus returns as
    /// Remise_Pourcent, not as the original type.
    /// </summary>
    public static TypeBonus VersBonusPoste(TypeBonusMobile? type)
        => type switch { TypeBonusMobile.UG_Pourcent => TypeBonus.UG_Pourcent, TypeBonusMobile.UG_Qte => TypeBonus.UG_Qte,
            TypeBonusMobile.Ristourne => TypeBonus.Ristourne, _ => TypeBonus.Remise_Pourcent };

    /// <summary>
    /// Any supplier value other than RUPTURE, NON_DISPONIBLE or INCONNU is shown on the mobile as Disponible.
    /// </summary>
    public static DisponibiliteMobile VersDispoMobile(DisponibiliteFournisseur d)
        => d switch { DisponibiliteFournisseur.RUPTURE or DisponibiliteFournisseur.NON_DISPONIBLE => DisponibiliteMobile.Rupture, DisponibiliteFournisseur.INCONNU => DisponibiliteMobile.NonConnu, _ => DisponibiliteMobile.Disponible };

    public static DisponibiliteFournisseur VersDispoPoste(DisponibiliteMobile d)
        => d switch { DisponibiliteMobile.Rupture => DisponibiliteFournisseur.NON_DISPONIBLE, DisponibiliteMobile.NonConnu => DisponibiliteFournisseur.INCONNU, _ => DisponibiliteFournisseur.DISPONIBLE };

    /// <summary>
    /// An unrecognised mobile status falls back to Brouillon rather than failing.
    /// </summary>
    public static CommandeStatut VersStatutPoste(StatutCommandeMobile s)
        => s switch
        {
            StatutCommandeMobile.Commandee => CommandeStatut.Commandee,
            StatutCommandeMobile.Recue => CommandeStatut.Recue,
            StatutCommandeMobile.Annulee => CommandeStatut.Annulee,
            _ => CommandeStatut.Brouillon
        };

    /// <summary>
    /// Unknown mobile values fall back to Demandee, as in the reverse mapping below, so new enum
    /// members degrade to the initial status.
    /// </summary>
    public static StatutCommandeClient VersStatutClientPoste(StatutCommandeClientMobile s)
        => s switch
        {
            StatutCommandeClientMobile.Disponible => StatutCommandeClient.Disponible,
            StatutCommandeClientMobile.RecupereeClient => StatutCommandeClient.RecupereeClient,
            StatutCommandeClientMobile.Abandonnee => StatutCommandeClient.Abandonnee,
            _ => StatutCommandeClient.Demandee
        };

    public static StatutCommandeClientMobile VersStatutClientMobile(StatutCommandeClient s)
        => s switch
        {
            StatutCommandeClient.Disponible => StatutCommandeClientMobile.Disponible,
            StatutCommandeClient.RecupereeClient => StatutCommandeClientMobile.RecupereeClient,
            StatutCommandeClient.Abandonnee => StatutCommandeClientMobile.Abandonnee,
            _ => StatutCommandeClientMobile.Demandee
        };
}
