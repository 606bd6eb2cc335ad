using System;
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>Détail complet d'une offre pour l'admin en aval — Info + Notice (les Conditions figurent sur chaque ligne).</summary>
public record AdminOffreDetailDto(
    int Id,
    int GrossisteId,
    string? Grossiste,
    bool GrossisteAutoriseVitrine,
    string Titre,
    AdminStatutOffre Statut,
    bool Valable,
    bool SaisieGrossiste,
    DateOnly DateDebut,
    DateOnly DateFin,
    string? Wilayas,
    int? DelaiLivraisonJours,
    AdminConditionsPaiementOffre? ConditionsPaiement,
    decimal? EscompteComptantPct,
    decimal? MontantMinimumCommande,
    bool EstVitrine,
    bool SansVenteConcomitante,
    string? DeclarationSignataire,
    DateTime? DeclarationLeUtc,
    bool DeclarationEnLigne,
    string? DeclarationEnregistreePar,
    AdminNatureOffre Nature,
    decimal? RemisePanierPct,
    string? Observation,
    string? MotifRetrait,
    string? ARevoirMotif,
    string? PieceJointeContentType,
    IReadOnlyList<string> MotifsRetrait,
    IReadOnlyList<AdminLigneOffreDto> Lignes);

/// <summary>Grossiste actif, pour le choix d'offreur d'une offre en aval.</summary>
public record AdminGrossisteChoixDto(int Id, string Nom);
