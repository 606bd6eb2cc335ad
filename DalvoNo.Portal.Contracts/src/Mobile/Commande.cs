using System;
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

// ============================================================
// REQUEST RECORDS  (C# → API)
// ============================================================

/// <summary>
/// Une ligne de commande lors de la création ou de la mise à jour d'un brouillon.
/// </summary>
public record LigneCommandeRequest(
    Guid                  ProduitId,
    decimal               Qte,
    decimal               PrixAchat,
    TypeBonusMobile?      TypeBonus      = null,
    decimal               ValeurBonus    = 0m,
    DisponibiliteMobile   Disponibilite  = DisponibiliteMobile.Disponible,
    DateOnly?             Expiration     = null
);

/// <summary>
/// Création d'une commande auprès d'un fournisseur.
/// </summary>
public record CreerCommandeRequest(
    Guid                       FournisseurId,
    IReadOnlyList<LigneCommandeRequest> Lignes,
    string?                    Observation = null
);

// ============================================================
// RESPONSE RECORDS  (API → C#)
// ============================================================

/// <summary>
/// Résumé d'une commande dans la liste.
/// </summary>
public record CommandeDto(
    Guid                Id,
    DateTime            Date,
    Guid                FournisseurId,
    string?             FournisseurNom,
    StatutCommandeMobile Statut,
    int                 TotalLignes,
    decimal             TotalQte,
    decimal             TotalMontant,
    string?             Observation,
    string?             Employe       = null
);

/// <summary>
/// Une ligne de commande dans le détail d'une commande.
/// </summary>
public record LigneCommandeDto(
    string?             NomProduit,
    decimal             QteCommandee,
    decimal             PrixAchat,
    decimal             MontantLigne,
    TypeBonusMobile?    TypeBonus      = null,
    decimal             ValeurBonus    = 0m,
    DisponibiliteMobile Disponibilite  = DisponibiliteMobile.Disponible,
    DateOnly?           Expiration     = null
);
