using System.IO;
using DalvoNo.Infrastructure.Database.HorsSite;

namespace DalvoNo.Infrastructure.Protection;

/// <summary>Arborescence d'installation protégée des programmes Soldavo.</summary>
public static class InstallationProtegee
{
    public static string RacineSoldavoParDefaut { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Soldavo");

    /// <summary>Vrai si <paramref name="dossier"/> est sous la racine d'installation.</summary>
    public static bool EstSousSoldavo(string? dossier) =>
        !string.IsNullOrWhiteSpace(dossier)
        && (Path.GetFullPath(dossier) + Path.DirectorySeparatorChar).StartsWith(
            Path.GetFullPath(RacineSoldavoParDefaut) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>Vérification de la signature d'un exécutable (remplaçable).</summary>
    internal static Func<string, VerdictSignature> Verificateur = SignatureAuthenticode.Verifier;

    public sealed record Resultat(bool Installe, string Exe, string Message);

    /// <summary>Copies installées (un sous-dossier de la racine par version), la plus récente d'abord.</summary>
    public static IEnumerable<string> Emplacements(ProfilProtege profil) =>
        Directory.Exists(profil.Racine)
            ? Directory.GetDirectories(profil.Racine)
                .Where(d => !profil.DossiersExclus.Contains(Path.GetFileName(d), StringComparer.OrdinalIgnoreCase)
                    && File.Exists(Path.Combine(d, profil.NomExe)))
                .OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase)
            : Enumerable.Empty<string>();

    /// <summary>Horodatage de signature de la copie installée ; <c>null</c> sans copie horodatée.</summary>
    public static DateTimeOffset? PlancherInstalle(ProfilProtege profil) =>
        Emplacements(profil).Select(d => Verificateur(Path.Combine(d, profil.NomExe)).Horodatage).FirstOrDefault();

    /// <summary>
    /// Copie <paramref name="source"/> dans un nouveau sous-dossier protégé quand son exécutable est signé Soldavo
    /// et plus récent que <paramref name="plancher"/> ; les JSON de la copie précédente y sont repris.
    /// </summary>
    public static Resultat Installer(ProfilProtege profil, string? source, DateTimeOffset? plancher)
    {
        if (!OperatingSystem.IsWindows()) return new(false, "", "réservé à Windows");
        if (string.IsNullOrWhiteSpace(source) || !File.Exists(Path.Combine(source, profil.NomExe)))
            return new(false, "", "source absente");
        var verdict = Verificateur(Path.Combine(source, profil.NomExe));
        if (!verdict.Accepte || !verdict.SoldavoEpingle || verdict.Horodatage is not { } h)
            return new(false, "", $"exécutable refusé ({verdict.Raison})");
        if (plancher != null && h <= plancher) return new(false, "", "pas plus récent que la copie installée");
        var precedent = Emplacements(profil).FirstOrDefault();
        var cible = Path.Combine(profil.Racine, h.UtcDateTime.ToString("yyyyMMddHHmmss"));
        DossierProtege.Securiser(profil.Racine);
        foreach (var f in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var dest = Path.Combine(cible, Path.GetRelativePath(source, f));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(f, dest, true);
        }
        if (precedent != null)
            foreach (var json in profil.StemsJson.Select(s => s + ".json"))
                if (File.Exists(Path.Combine(precedent, json)) && !File.Exists(Path.Combine(cible, json)))
                    File.Copy(Path.Combine(precedent, json), Path.Combine(cible, json));
        return new(true, Path.Combine(cible, profil.NomExe), "copie protégée installée dans " + cible);
    }

    /// <summary>Supprime les copies installées autres que <paramref name="garder"/>.</summary>
    public static void Purger(ProfilProtege profil, string?[] garder)
    {
        foreach (var d in Emplacements(profil).ToList())
            if (!garder.Any(g => g != null && string.Equals(Path.GetFullPath(g), Path.GetFullPath(d), StringComparison.OrdinalIgnoreCase)))
                try { Directory.Delete(d, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
