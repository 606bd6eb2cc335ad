namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>
/// Palier envoyé par l'admin lors de la création/MAJ d'une offre.
/// </summary>
public record AdminPalierOffreRequest(
    int                    LigneOffreId,
    int                    QuantiteMin,
    bool                   SurToutLaCommande,
    decimal?               RemisePct,
    AdminTypeBonusOffre    TypeBonus,
    decimal?               ValeurBonus,
    int?                   QuantiteBonusPour,
    bool                   BonusParTranche);
