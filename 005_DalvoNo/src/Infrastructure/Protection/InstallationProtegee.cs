using System.IO;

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
}
