/*
 * Defines option sets for admin screens: statuses, filters, sort orders and kinds. Every enum
 * except AdminConditionsPaiementOffre relies on implicit numbering from 0 in declared order.
 * Inserting or reordering members therefore shifts the numbers of those that follow. An unassigned
 * field of any of these types holds its first member.
 */
namespace DalvoNo.Portal.Contracts.Mobile.Admin;

public enum AdminCatalogueStatut
{
    Actifs,
    Supprimes,
    Tous
}

/// <summary>
/// An unset filter of this type is EnAttente, not Tous, because EnAttente is member 0.
/// </summary>
public enum AdminClientFiltre
{
    EnAttente,
    Tous
}

/// <summary>Conditions de paiement d'une offre — la valeur est le délai en jours.</summary>
public enum AdminConditionsPaiementOffre
{
    /// <summary>
    /// Casting to int yields the delay in days directly, for example J45 gives 45. Comptant is 0
    /// days and is also the default value of the type.
    /// </summary>
    Comptant = 0,
    J15 = 15,
    J30 = 30,
    J45 = 45,
    J60 = 60,
    J90 = 90
}

public enum AdminDecretStatut
{
    Classe,
    DejaClasse,
    NonTrouvee,
    Echec
}

/// <summary>
/// An unset filter is ATraiter (0), not Toutes, which comes last.
/// </summary>
public enum AdminDemandeFiltre
{
    ATraiter,
    Cloturees,
    Toutes
}

public enum AdminListePsychotrope
{
    NonClasse,
    Liste1,
    Liste2
}

public enum AdminLookupType
{
    Dcis,
    Formes,
    Fabricants,
    NomMarques,
    Categories
}

public enum AdminMedicamentTri
{
    Nom,
    NomDesc,
    ModifiesRecemment,
    Dci,
    Dosage,
    Cnas
}

public enum AdminMotifSignalementOffre
{
    AchatLie,
    QuantiteImposee,
    ConditionsNonTenues,
    Indisponible,
    Autre,
    ErreurSaisie
}

public enum AdminNatureOffre
{
    Commerciale,
    Arrivage,
    Panier
}

public enum AdminOffreFiltre
{
    Toutes,
    ARevoir,
    Signalees,
    EnLigne
}

public enum AdminParapharmacieTri
{
    Nom,
    NomDesc,
    ModifiesRecemment,
    Categorie,
    Fabricant,
    Prix
}

public enum AdminPorteeCaracteristique
{
    Appliquee,
    Socle,
    Service
}

public enum AdminProxyStatut
{
    Operationnel,
    Degrade,
    Indisponible
}

public enum AdminResultatDemande
{
    Vendu,
    NonVendu,
    Injoignable
}

/// <summary>
/// An unset filter is Ouverts (0); Tous is 2.
/// </summary>
public enum AdminSignalementFiltre
{
    Ouverts,
    Resolus,
    Tous
}

public enum AdminSignalementKind
{
    Manuel,
    Automatique
}

public enum AdminSignalementPieceKind
{
    Image,
    Audio,
    Log
}

public enum AdminSignalementStatut
{
    Nouveau,
    EnCours,
    Resolu
}

public enum AdminStatutDemande
{
    Nouvelle,
    Transmise,
    Cloturee,
    Annulee
}

public enum AdminStatutOffre
{
    Brouillon,
    Publiee,
    Retiree
}

public enum AdminStatutPharmacie
{
    EnAttente,
    Active,
    Suspendue
}

public enum AdminStatutPoste
{
    EnAttentePaiement,
    Actif,
    Expire,
    Suspendu,
    HorsQuota
}

public enum AdminStatutSignalementOffre
{
    Nouveau,
    Classe,
    OffreRetiree
}

public enum AdminTelegramEtat
{
    Actif,
    Illisible,
    Absent
}

public enum AdminTypeBonusOffre
{
    Aucun,
    Pourcentage,
    Unites
}

public enum AdminTypeProduitOffre
{
    Medicament,
    Parapharmacie,
    Autre
}

/// <summary>
/// Tous is member 0 and therefore the value of an unset field.
/// </summary>
public enum AdminVerification
{
    Tous,
    AVerifier,
    Verifies
}

public enum AdminVideoSource
{
    Fichier,
    YouTube
}

public enum AdminZoneContenu
{
    Vitrine,
    GuideInstallation
}
