using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Réponse Chifa/<c>Flux/SuiviDecompte</c>.</summary>
/// <param name="Disponible">False = eDas/Chifa indisponible actuellement.</param>
/// <param name="Resume">Resume formaté « {décompte}/{MM_AAAA}_{montant} » retourné par Chifa. Ex. "0007/01_2026_352.66". Null si indisponible.</param>
/// <param name="Montant">Montant extrait du Resume (dernier segment après _). Affiché dans la carte tiroir statuts.</param>
/// <param name="DatePaiement">Date du paiement au format <c>yyyyMMdd</c> (nullable côté eDas).</param>
/// <param name="Message">Message d'erreur normalisé côté eDas pour l'UI. Null si <c>Disponible=true</c>.</param>
public record ChifaBordereauSuiviDto(
    bool Disponible,
    string? Resume,
    decimal? Montant,
    string? DatePaiement,
    string? Message);

/// <summary>Réponse Chifa/<c>Journal</c> — entête du bordereau + colonne Statut agrégée.</summary>
public record ChifaBordereauDetailDto(
    ChifaBordereauJournalDto Entete,
    IReadOnlyList<ChifaFactureBordereauDto> Factures,
    int TotalFactures = 0);

/// <summary>Un médicament rejeté.</summary>
public record ChifaRejetMedDto(
    string NumEnr,
    string Medicament,
    decimal Qte,
    decimal Mont,
    bool RejetProbable);

/// <summary>
/// Une facture rejetée par Chifa avec écart entre
/// MontantFact (saisi) et MontantPaye (accepté). Lignes médicaments rejetées
/// couvrant l'écart — utile pour la correction avant remise.
/// </summary>
public record ChifaRejetFactureDto(
    string NumFact,
    string NumAssure,
    string Beneficiaire,
    DateTime? DateFact,
    string? Statut,
    decimal MontantFacture,
    decimal MontantPaye,
    decimal Ecart,
    decimal BaseTiersPaye,
    decimal MontMajPaye,
    decimal FaePaye,
    IReadOnlyList<ChifaRejetMedDto> Medicaments);
