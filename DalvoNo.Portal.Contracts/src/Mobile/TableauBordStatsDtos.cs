/*
 * Immutable records carry a dashboard statistics snapshot: the aggregate record bundles a date
 * range, KPI totals, monthly series, channel and category breakdowns and a seller ranking, built
 * from the three smaller records.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record TableauBordPointDto(int Cle, string Label, decimal Valeur);

public record TableauBordRepartitionDto(string Nom, decimal CA, decimal Marge, int NbVentes);

public record TableauBordVendeurDto(
    int Rang, int EmployeId, string Nom, decimal CA, decimal Marge, decimal Unites, int NbVentes, int NbLignes);

/// <summary>
/// The last four sections default to null, so callers may omit them and readers must check before
/// use.
/// </summary>
public record StatsTableauBordDto(
    DateOnly Du, DateOnly Au,
    TableauBordKpisDto Kpis,
    IReadOnlyList<TableauBordPointDto> CaMensuel,
    IReadOnlyList<TableauBordPointDto> MargeMensuelle,
    IReadOnlyList<TableauBordRepartitionDto> Canaux,
    IReadOnlyList<TableauBordRepartitionDto> Categories,
    IReadOnlyList<TableauBordVendeurDto> Classement,
    SyntheseStatDto? Synthese = null,
    IReadOnlyList<FournisseurVenteStatDto>? Fournisseurs = null,
    InstancesEnAttenteStatDto? InstancesEnAttente = null,
    UgVenduesStatDto? UgVendues = null);
