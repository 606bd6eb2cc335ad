/*
 * Immutable record that bundles a date range, a summary, a CM block and nine read-only lists of
 * statistic rows into one payload, with client rows typed as ChifaClientStatDto.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Synthese is the only optional parameter and defaults to null, so callers may leave it out; every
/// other member must be supplied.
/// </summary>
public record ChifaStatsDto(
    DateOnly                         Du,
    DateOnly                         Au,
    ChifaStatsSummaryDto             Summary,
    IReadOnlyList<ChifaMoisStatDto>          Mensuel,
    IReadOnlyList<ChifaCentreStatDto>        Centres,
    IReadOnlyList<ChifaMedicamentStatDto>    TopMedicaments,
    IReadOnlyList<ChifaTauxStatDto>          Taux,
    IReadOnlyList<ChifaTypeBenefStatDto>     TypesBeneficiaires,
    ChifaCmStatDto                           Cm,
    IReadOnlyList<ChifaMotifRejetStatDto>    MotifsRejet,
    IReadOnlyList<ChifaBordereauEtatStatDto> Bordereaux,
    IReadOnlyList<ChifaPrescripteurStatDto>  TopPrescripteurs,
    IReadOnlyList<ChifaClientStatDto>        TopClients,
    SyntheseStatDto?                          Synthese = null);
