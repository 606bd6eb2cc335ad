/*
 * Immutable records that shape entry data for JSON: one summary row per entry, a request naming an
 * entry by id, and a per-line record.
 */
using System;
using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Null totals are omitted from serialized JSON rather than written as null.
/// </summary>
public record EntreeJournalDto(
    int Id,
    DateTime DateEntree,
    string TypeEntree,
    string Numero,
    string Fournisseur,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal? TotalNet,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal? TotalNetFacture,
    DateTime? Echeance,
    bool EstEchue,
    int NbLignes,
    bool AReclamation,
    bool AEcartFacture = false,
    DateTime? DateCloture = null);

public record EntreeDetailRequest(int EntreeId);

/// <summary>
/// Expiration is null when a line has no date.
/// </summary>
public record EntreeLigneDto(
    long Id,
    string Produit,
    string CodeBarre,
    string Lot,
    DateOnly? Expiration,
    decimal Qte,
    decimal PrixAchatTtc,
    decimal Ppa,
    decimal PrixVente,
    decimal Remise,
    decimal Net,
    string Reclamation,
    bool ReclamationReglee);
