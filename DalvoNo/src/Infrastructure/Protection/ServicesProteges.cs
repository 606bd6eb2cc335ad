using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace DalvoNo.Infrastructure.Protection;

/// <summary>Services agent et statistiques exécutés depuis une copie protégée : décision, chemins et relance.</summary>
public static class ServicesProteges
{
    public const string ExeStatistiques = "DalvoNo.Analytics.exe";

    public static ProfilProtege Profil { get; } = new("Agent", "DalvoNo.Officine.Agent.exe", "agent", "appsettings");

    public enum Action { Aucune, Installer, Repointer }

    public sealed record Decision(Action Action, string? ExeCible, string Raison);

    /// <summary>Vrai si l'exécutable est sous la racine d'installation protégée.</summary>
    public static bool EstProtege(string? exe) => exe != null && InstallationProtegee.EstSousSoldavo(Path.GetDirectoryName(exe));

    public static bool MemeChemin(string? a, string? b) =>
        a != null && b != null && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>L'exécutable des statistiques posé à côté de <paramref name="exeAgent"/> ; <c>null</c> s'il n'y est pas.</summary>
    public static string? ExeStatistiquesACote(string exeAgent)
    {
        var exe = Path.Combine(Path.GetDirectoryName(exeAgent) ?? "", ExeStatistiques);
        return File.Exists(exe) ? exe : null;
    }

    /// <summary>
    /// Installer une source signée Soldavo, horodatée et plus récente que la copie installée ; sinon reprendre
    /// la copie protégée existante si le service pointe ailleurs ; sinon rien.
    /// </summary>
    public static Decision Decider(string? imageAgent, VerdictSignature? verdict, DateTimeOffset? planchers, string? imageExistante)
    {
        if (verdict is { Accepte: true, SoldavoEpingle: true, Horodatage: { } h } && (planchers == null || h > planchers))
            return new(Action.Installer, null, imageExistante == null ? "première copie protégée" : "version signée plus récente");
        if (imageExistante != null && !MemeChemin(imageAgent, imageExistante))
            return new(Action.Repointer, imageExistante, "service repointé sur la copie protégée existante");
        var raison = verdict == null ? "aucune source à installer" : verdict.Accepte ? "à jour" : $"source refusée ({verdict.Raison})";
        return new(Action.Aucune, null, raison);
    }

    /// <summary>Lance <c>exe --relancer-service=NOM</c> détaché, qui relancera le service une fois arrêté.</summary>
    public static bool LancerAideRelance(string exe, string nomService)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(exe)) return false;
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, ["--relancer-service=" + nomService])
            { UseShellExecute = false, CreateNoWindow = true });
            return p != null;
        }
        catch { return false; }
    }

    /// <summary>Attend l'arrêt du service puis le redémarre ; code de sortie du processus.</summary>
    public static int RelancerService(string nomService)
    {
        if (!OperatingSystem.IsWindows())
        {
            Console.WriteLine($"{nomService} : pas de service Windows ici, rien à relancer.");
            return 0;
        }
        try
        {
            using var s = new ServiceController(nomService);
            s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(2));
            s.Start();
            s.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"{nomService} : relance impossible ({ex.Message}).");
            return 1;
        }
    }
}
