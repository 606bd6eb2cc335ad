/*
 * Immutable records for a date-bounded accounting summary: VAT totals, VAT bands, purchase journal
 * lines and their separately stored count.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record JournalAchatLigneDto(
    int EntreeId,
    string Date,
    string? Fournisseur,
    string? Nif,
    decimal Ht,
    decimal Tva,
    decimal Ttc,
    bool EstAvoir);

/// <summary>
/// Synthese defaults to null, so callers that have no synthesis can leave out the last argument.
/// </summary>
public record ComptabiliteStatsDto(
    DateOnly Du,
    DateOnly Au,
    decimal TvaCollectee,
    decimal TvaDeductible,
    IReadOnlyList<BandeTvaDto> Bandes,
    IReadOnlyList<JournalAchatLigneDto> JournalAchats,
    int JournalAchatsTotal,
    int TimbreNbFactures,
    decimal TimbreMontantTtcEspeces,
    decimal TimbreMontantTimbres,
    SyntheseStatDto? Synthese = null);
