namespace DalvoNo.Modules.Statistiques.Services;

/// <summary>Recalcul des agrégats demandé depuis un écran des statistiques.</summary>
public interface IAnalyticsOnDemandRefresher
{
    Task RefreshNowAsync(CancellationToken ct = default);

    Task<bool> RecalculerToutAsync(CancellationToken ct = default);
}
