using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalvoNo.Infrastructure.Installation;

namespace DalvoNo.Infrastructure.Protection;

/// <summary>
/// Ce qui distingue une machine protégée : son dossier installé, son exécutable et les noms de
/// ses fichiers JSON associés.
/// </summary>
public sealed class ProfilProtege
{
    public ProfilProtege(string nomDossier, string nomExe, params string[] exesAvecJson)
    {
        NomDossier = nomDossier;
        NomExe = nomExe;
        // Without an explicit list, the JSON stem is the exe name without its extension.
        StemsJson = exesAvecJson.Length == 0
            ? new[] { System.IO.Path.GetFileNameWithoutExtension(nomExe) }
            : exesAvecJson.Select(System.IO.Path.GetFileNameWithoutExtension).ToArray()!;
        // Racine is derived from the default root at construction; later changes to NomDossier are
        // not possible, but Racine can be set.
        Racine = System.IO.Path.Combine(InstallationProtegee.RacineSoldavoParDefaut, nomDossier);
    }

    public string NomDossier { get; }
    public string NomExe { get; }
    public IReadOnlyList<string> StemsJson { get; }
    public string[] DossiersExclus { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// Dossier d'installation protégé de la machine.
    /// </summary>
    public string Racine { get; set; }
}
