using System.ServiceProcess;
using DalvoNo.Infrastructure.Installation;

namespace DalvoNo.Infrastructure.Analytics;

/// <summary>Le service Windows des statistiques (« BrinoVannalytics »). Hors Windows, le service n'existe pas.</summary>
public static class AnalyticsServiceManager
{
    public const string NomService = "BrinoVannalytics";

    private static readonly TimeSpan Attente = TimeSpan.FromSeconds(15);

    public static string? GetInstalledExePath() => ServiceWindows.ImageExe(NomService);

    public static Task<string?> RepointerAsync(string exe) => ServiceWindows.RepointerAsync(NomService, exe);

    public static Task RedemarrerAsync() => Task.Run(() =>
    {
        if (!OperatingSystem.IsWindows()) return;
        using var s = new ServiceController(NomService);
        if (s.Status != ServiceControllerStatus.Stopped)
        {
            s.Stop();
            s.WaitForStatus(ServiceControllerStatus.Stopped, Attente);
        }
        s.Start();
        s.WaitForStatus(ServiceControllerStatus.Running, Attente);
    });
}
