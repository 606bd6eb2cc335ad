using System.Diagnostics;
using DalvoNo.Infrastructure.Protection;
using DalvoNo.Models;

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

    /// <summary>
    /// Pointe la tâche (créée au besoin) sur <paramref name="exe"/>, chaque jour à l'heure des réglages
    /// protégés ; <c>null</c> si réussi, sinon l'erreur.
    /// </summary>
    public static async Task<string?> RepointAsync(string exe)
    {
        var heure = (ReglagesProteges.LireReglages() ?? new BackupSettings()).ScheduledHour;
        using var p = Process.Start(new ProcessStartInfo("schtasks",
            ["/Create", "/F", "/TN", NomTache, "/TR", $"\"{exe}\"", "/SC", "DAILY", "/ST", $"{heure:00}:00", "/RU", "SYSTEM", "/RL", "HIGHEST"])
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        var erreur = p.StandardError.ReadToEndAsync();
        await p.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
        await p.WaitForExitAsync().ConfigureAwait(false);
        return p.ExitCode == 0 ? null : $"schtasks {p.ExitCode} : {(await erreur.ConfigureAwait(false)).Trim()}";
    }
}
