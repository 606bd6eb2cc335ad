/*
 * Declares positional records used as data contracts in the mobile namespace: a rejection summary
 * with counts, totals and its invoice list, beneficiary journal rows, a beneficiary detail
 * request, invoice rows that leave MontFact and MontAs out of System.Text.Json output when null,
 * and an attestation with optional dates.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Bordereau de rejets.</summary>
public record ChifaBordereauRejetsDto(
    bool Verifie,
    string Message,
    int NbFactures,
    int NbPaye,
    int NbRejetPartiel,
    int NbRejetTotal,
    decimal TotalFacture,
    decimal TotalPaye,
    IReadOnlyList<ChifaRejetFactureDto> Factures);

/// <summary>Ligne journal bénéficiaire.</summary>
public record ChifaBeneficiaireJournalDto(
    string NumAssure,
    string RangAd,
    string Nom,
    string Prenom,
    int NbFactures);

/// <summary>
/// Names one beneficiary by the same NumAssure and RangAd pair that each journal row carries.
/// </summary>
public record ChifaBeneficiaireDetailRequest(
    string NumAssure,
    string RangAd);

/// <summary>Facture dans le détail bénéficiaire.</summary>
public record ChifaFactureBenefDto(
    string NumFact,
    DateTime? DateFact,
    string NumBord,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal? MontFact,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal? MontAs);

/// <summary>Attestation de bénéficiaire.</summary>
public record ChifaAttestationDto(
    string CodeCentre,
    int? Taux,
    DateOnly? DateDebut,
    DateOnly? DateFin,
    DateOnly? DateFinDroit,
    bool ControleMedical);
