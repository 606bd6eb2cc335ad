/*
 * Immutable records carry shop-window articles pushed from a pharmacy to the portal, the reply to
 * that push, and shop orders sent from the portal back to the pharmacy. The records hold data only
 * and contain no logic.
 */
namespace DalvoNo.Portal.Contracts.Boutique;

using System;
using System.Collections.Generic;

// =========================================================
// PUSH Pharmacie -> Portail (pharmacie connectée)
// =========================================================

public record VitrinePushRequest(
    string Empreinte,
    bool Complet,
    IReadOnlyList<VitrineArticleDto> Articles,
    IReadOnlyList<Guid> Retires);

/// <summary>
/// The three counts and the unchanged flag are set by whatever handles the push.
/// </summary>
public record VitrinePushResponse(
    int Acceptes,
    int Rejetes,
    int Retires,
    bool Inchange);

// =========================================================
// Commandes boutique : portail -> pharmacie
// =========================================================

public record LigneCommandeBoutiqueDto(Guid ProduitId, string LibelleSnapshot, decimal PrixSnapshot, int Qte);

/// <summary>
/// MontantIndicatif is its own field, so nothing here keeps it equal to the sum of Lignes prices
/// times quantities.
/// </summary>
public record CommandeBoutiqueDto(
    Guid Id,
    string Numero,
    Guid GroupeId,
    string NomClient,
    string Telephone,
    string Wilaya,
    string Commune,
    string Adresse,
    string? Note,
    ModeRemiseBoutique ModeRemise,
    decimal MontantIndicatif,
    StatutCommandeBoutique Statut,
    string? MotifAnnulation,
    DateTime CreeLeUtc,
    DateTime ModifieLeUtc,
    IReadOnlyList<LigneCommandeBoutiqueDto> Lignes);
