using System.ServiceProcess;
using DalvoNo.Infrastructure.Installation;

namespace DalvoNo.Infrastructure.Agent;

/// <summary>
/// Le service Windows de l'agent de l'officine (« BrinoVangent », DalvoNo.Officine.Agent) :
/// présence, état, démarrage et arrêt. Hors Windows, le service n'existe pas.
/// </summary>
public static class AgentServiceManager
{
    public const string NomService = "BrinoVangent";

    private static readonly TimeSpan Attente = TimeSpan.FromSeconds(15);

    private static ServiceController? Service()
    {
        if (!OperatingSystem.IsWindows()) return null;
        return ServiceController.GetServices()
            .FirstOrDefault(s => string.Equals(s.ServiceName, NomService, StringComparison.OrdinalIgnoreCase));
    }

    public static string? GetInstalledExePath() => ServiceWindows.ImageExe(NomService);

    public static Task<string?> RepointerAsync(string exe) => ServiceWindows.RepointerAsync(NomService, exe);

    public static Task<bool> IsInstalledAsync() => Task.Run(() =>
    {
        using var s = Service();
        return s is not null;
    });

    public static Task<bool> IsRunningAsync() => Task.Run(() =>
    {
        using var s = Service();
        return s is not null && s.Status == ServiceControllerStatus.Running;
    });

    public static Task StartAsync() => Task.Run(() =>
    {
        using var s = Service() ?? throw new InvalidOperationException($"Le service {NomService} n'est pas installé.");
        if (s.Status == ServiceControllerStatus.Running) return;
        s.Start();
        s.WaitForStatus(ServiceControllerStatus.Running, Attente);
    });

    public static Task StopAsync() => Task.Run(() =>
    {
        using var s = Service();
        if (s is null || s.Status == ServiceControllerStatus.Stopped) return;
        s.Stop();
        s.WaitForStatus(ServiceControllerStatus.Stopped, Attente);
    });
}
