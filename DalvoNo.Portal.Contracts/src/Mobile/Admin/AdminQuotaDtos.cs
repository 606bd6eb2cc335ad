namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>
/// Dashboard IA : quotas des officines, plafonds par plan et par officine,
/// plans et répartition par opération.
/// </summary>
public record AdminQuotasIADto(
    int NbEnDepassement,
    IReadOnlyList<AdminQuotasOfficineDto> Officines,
    IReadOnlyList<AdminPlafondPlanDto> PlafondsPlans,
    IReadOnlyList<AdminPlafondOfficineDto> PlafondsOfficines,
    IReadOnlyList<AdminQuotaPlanDto> Plans,
    IReadOnlyList<AdminOperationIADto> Operations);

/// <summary>Filtres optionnels du dashboard IA.</summary>
public record AdminPlafondsIARequest(
    string? Operation,
    int? Jour,
    int? Mois,
    int? An);
