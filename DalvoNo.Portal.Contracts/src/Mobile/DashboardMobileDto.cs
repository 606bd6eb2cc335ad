namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Dashboard décisionnel compact pour le téléphone du gérant : les KPIs,
/// les séries de chiffre d'affaires et de marge, et les répartitions.
/// </summary>
/// <param name="ParFournisseur">Répartition du CA par fournisseur.</param>
public record DashboardMobileDto(
    DateOnly DuEffectif,
    DateOnly AuEffectif,
    KpisMobileDto Kpis,
    SerieMobileDto SerieCA,
    SerieMobileDto SerieMarge,
    IReadOnlyList<RepartitionMobileDto> ParCanal,
    IReadOnlyList<RepartitionMobileDto> ParCategorie,
    IReadOnlyList<LeaderboardLigneMobileDto> Leaderboard,
    FraicheurDto Fraicheur,
    int NbInstancesOuvertes = 0,
    IReadOnlyList<RepartitionMobileDto>? ParFournisseur = null,
    InstancesEnAttenteStatDto? InstancesEnAttente = null,
    UgVenduesStatDto? UgVendues = null);
