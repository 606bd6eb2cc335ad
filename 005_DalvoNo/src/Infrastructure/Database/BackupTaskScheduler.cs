using System.Diagnostics;

namespace DalvoNo.Infrastructure.Database;

/// <summary>Tâche planifiée Windows de la sauvegarde automatique.</summary>
public static class BackupTaskScheduler
{
    public const string NomTache = @"DalvoNo\Sauvegarde";

    public static async Task<bool> IsInstalledAsync(CancellationToken ct = default)
    {
        using var p = Process.Start(new ProcessStartInfo("schtasks", ["/Query", "/TN", NomTache])
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        await p.WaitForExitAsync(ct);
        return p.ExitCode == 0;
    }
}
