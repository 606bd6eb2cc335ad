using System;

namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>
/// Ligne d'offre envoyée par l'admin lors de la création ou de la mise à jour
/// d'une offre.
/// </summary>
public record AdminLigneOffreRequest(
    string                 LibelleBrut,
    AdminTypeProduitOffre  TypeProduit,
    decimal?               PrixAchat,
    decimal?               RemisePct,
    AdminTypeBonusOffre    TypeBonus,
    decimal?               ValeurBonus,
    int?                   QuantiteBonusPour,
    bool                   BonusParTranche,
    string?                CompositionPack,
    int?                   QuantiteMinimum,
    int?                   Quota,
    string?                Disponibilite,
    DateOnly?              Expiration);
