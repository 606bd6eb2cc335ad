/*
 * Immutable records with value equality holding control statistics: a read-only list of anomalies,
 * sale dates kept as text, and summary counts.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record AnomalieDto(
    string Type,
    string Description,
    int Compte,
    decimal Montant,
    string Gravite);

/// <summary>
/// Synthese may be left out, in which case it stays null.
/// </summary>
public record ControlesStatsDto(
    IReadOnlyList<AnomalieDto> Anomalies,
    string PremiereVente,
    string DerniereVente,
    int NbJoursAvecVentes,
    int NbProduitsNonClasses,
    int NbVentesSansEmploye,
    int NbSessionsNonCloturees,
    SyntheseStatDto? Synthese = null);
