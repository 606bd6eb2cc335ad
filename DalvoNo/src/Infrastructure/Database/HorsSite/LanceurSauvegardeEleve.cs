using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using DalvoNo.Infrastructure.Protection;

namespace DalvoNo.Infrastructure.Database.HorsSite;

/// <summary>
/// Sauvegarde manuelle confiée au worker protégé, lancé en administrateur (le dossier des
/// sauvegardes lui est réservé) ; il laisse son compte rendu dans le dossier de sauvegarde.
/// </summary>
public static class LanceurSauvegardeEleve
{
    public const string NomRapport = "rapport-sauvegarde.json";

    public sealed class Rapport
    {
        public List<BackupResult> Resultats { get; set; } = new();
        public List<string> Journal { get; set; } = new();
    }

    /// <summary>Le worker protégé installé (dernier constat de l'auto-protection), ou <c>null</c>.</summary>
    public static string? CheminWorker() =>
        ReglagesProteges.LireEtat() is { Protege: true, Exe: { } exe } && File.Exists(exe) ? exe : null;

    /// <summary>Confirmee : l'invite d'administrateur a été acceptée ; Rapport : <c>null</c> si le worker n'en a pas laissé.</summary>
    public static async Task<(bool Confirmee, Rapport? Rapport)> ExecuterAsync(string exe, EmbeddedPostgresService service, string dossier)
    {
        var chemin = Path.Combine(dossier, NomRapport);
        try { File.Delete(chemin); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, ["--maintenant", "--base", service.Database])
                { UseShellExecute = true, Verb = "runas" });
            if (p == null) return (false, null);
            await p.WaitForExitAsync();
        }
        catch (Win32Exception) { return (false, null); }
        try { return (true, JsonSerializer.Deserialize<Rapport>(File.ReadAllText(chemin))); }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return (true, null); }
    }
}
