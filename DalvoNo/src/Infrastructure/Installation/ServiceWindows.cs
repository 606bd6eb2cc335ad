using System.Diagnostics;
using DalvoNo.Modules.Configurations.Securite;
using Microsoft.Win32;

namespace DalvoNo.Infrastructure.Installation;

/// <summary>Exécutable d'un service Windows installé et son repointage (sc.exe). Hors Windows, aucun service.</summary>
public static class ServiceWindows
{
    private static string? Ligne(string nomService)
    {
        if (!OperatingSystem.IsWindows()) return null;
        using var cle = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{nomService}");
        return cle?.GetValue("ImagePath") as string;
    }

    /// <summary>Exécutable enregistré du service ; <c>null</c> s'il n'est pas installé.</summary>
    public static string? ImageExe(string nomService) =>
        CollecteurSecuritePoste.ExeDeLaLigne(Ligne(nomService)) is { } exe ? Environment.ExpandEnvironmentVariables(exe) : null;

    /// <summary>Repointe le service sur <paramref name="exe"/> en gardant ses arguments ; <c>null</c> si réussi, sinon l'erreur.</summary>
    public static async Task<string?> RepointerAsync(string nomService, string exe)
    {
        var ligne = Ligne(nomService)?.Trim();
        if (ligne == null) return "service absent";
        var ancien = CollecteurSecuritePoste.ExeDeLaLigne(ligne) ?? string.Empty;
        var arguments = ligne[Math.Min(ligne.Length, ancien.Length + (ligne.StartsWith('"') ? 2 : 0))..];
        using var p = Process.Start(new ProcessStartInfo("sc.exe", ["config", nomService, "binPath=", $"\"{exe}\"{arguments}"])
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        var sortie = await p.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
        await p.WaitForExitAsync().ConfigureAwait(false);
        return p.ExitCode == 0 ? null : $"sc.exe {p.ExitCode} : {sortie.Trim()}";
    }
}
