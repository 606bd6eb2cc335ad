using System.IO;
using DalvoNo.Infrastructure.Database.HorsSite;

namespace DalvoNo.Infrastructure.Protection;

/// <summary>Installation protégée du worker de sauvegarde.</summary>
public static class InstallationWorkerProtegee
{
    public static ProfilProtege Profil { get; } = new("BackupService", "DalvoNo.BackupService.exe");

    /// <summary>Crée le dossier et le réserve à SYSTEM, aux administrateurs et au compte courant.</summary>
    public static void AssurerDossierProtege(string dossier) => DossierProtege.Securiser(dossier);

    /// <summary>Vrai si l'exécutable est sous le dossier protégé du worker.</summary>
    public static bool EstProtege(string exe) =>
        Path.GetFullPath(exe).StartsWith(Path.GetFullPath(Profil.Racine) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    internal static Func<string, VerdictSignature> Verificateur => InstallationProtegee.Verificateur;

    public static DateTimeOffset? PlancherInstalle() => InstallationProtegee.PlancherInstalle(Profil);

    /// <summary>Installe la copie protégée ; les outils PostgreSQL de <paramref name="pgBin"/> vont dans son dossier « pg ».</summary>
    public static InstallationProtegee.Resultat Installer(string source, string? pgBin, DateTimeOffset? plancher)
    {
        var resultat = InstallationProtegee.Installer(Profil, source, plancher);
        if (resultat.Installe && Directory.Exists(pgBin))
        {
            var pg = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(resultat.Exe)!, "pg")).FullName;
            foreach (var f in Directory.GetFiles(pgBin))
                File.Copy(f, Path.Combine(pg, Path.GetFileName(f)), true);
        }
        return resultat;
    }

    public static void Purger(string?[] garder) => InstallationProtegee.Purger(Profil, garder);
}
