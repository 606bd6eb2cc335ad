/*
 * On Windows, looks through WMI for a USB device matching the query's device-id prefix that
 * Windows reports in error. When an embedded driver package covers its hardware id, the package's
 * files are written to a temp folder, each checked against its SHA-256 digest, and installed with
 * pnputil. Peripheriques reads the devices, PaquetPiloteTiroir.Pour picks the package and Extraire
 * unpacks it. The caller gets a Resultat, or null when there is nothing to repair.
 */
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace DalvoNo.Infrastructure.Pilotes;

/// <summary>
/// Réparation du pilote de tiroir-caisse : un adaptateur USB-série couvert par un paquet embarqué
/// et signalé en erreur par Windows reçoit ce paquet (fichiers vérifiés sur leurs empreintes) via pnputil.
/// </summary>
public static class ReparationPiloteTiroir
{
    public sealed record Resultat(bool PiloteInstalle, string Message);

    /// <summary><c>null</c> sans tiroir couvert ou quand il fonctionne déjà.</summary>
    public static async Task<Resultat?> ReparerSiNecessaireAsync(CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) return null;
        // Only the first device with a non-zero ConfigManagerErrorCode counts. When every device
        // reports 0, etat is null and the method returns null.
        var etat = Peripheriques().FirstOrDefault(p => p.CodeErreur != 0);
        var paquet = PaquetPiloteTiroir.Pour(etat?.IdMateriel);
        if (etat is null || paquet is null) return null;
        // A package that needs a later Windows build is reported, never installed.
        if (Environment.OSVersion.Version.Build < paquet.PremierBuildWindows)
            return new Resultat(false, $"{etat.Nom} : {paquet.Nom} {paquet.Version} vise une version de Windows plus récente.");
        var dossier = Extraire(paquet);
        if (dossier is null) return new Resultat(false, $"{etat.Nom} : paquet {paquet.Nom} absent ou altéré.");
        using var p = Process.Start(new ProcessStartInfo("pnputil", $"/add-driver \"{Path.Combine(dossier, paquet.Inf)}\" /install")
            { UseShellExecute = false, CreateNoWindow = true })!;
        await p.WaitForExitAsync(ct);
        // pnputil's exit code alone decides success: 0 reads as installed, and any other value is
        // reported with its code.
        return new Resultat(p.ExitCode == 0, p.ExitCode == 0
            ? $"{etat.Nom} : pilote {paquet.Nom} {paquet.Version} installé."
            : $"{etat.Nom} : pnputil a échoué (code {p.ExitCode}).");
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IEnumerable<EtatPeripheriqueTiroir> Peripheriques()
    {
        using var requete = new ManagementObjectSearcher(
            "SELECT PNPDeviceID, HardwareID, Name, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB\\\\VID_067B%'");
        foreach (var o in requete.Get())
        {
            // A missing HardwareID or Name becomes an empty array or string. The searcher is
            // disposed when enumeration stops, including the early stop of FirstOrDefault.
            var ids = o["HardwareID"] as string[] ?? [];
            var nom = o["Name"] as string ?? "";
            // The hardware id a package covers is preferred over the first listed one. A name
            // ending in (COM3) yields the port COM3; otherwise the port is null.
            yield return new EtatPeripheriqueTiroir((string)o["PNPDeviceID"],
                ids.FirstOrDefault(i => PaquetPiloteTiroir.Pour(i) is not null) ?? ids.FirstOrDefault() ?? "",
                nom, Convert.ToInt32(o["ConfigManagerErrorCode"] ?? 0), Regex.Match(nom, @"\((COM\d+)\)").Groups[1].Value is { Length: > 0 } c ? c : null);
        }
    }

    /// <summary>Copie les fichiers du paquet dans un dossier temporaire ; <c>null</c> si l'un manque ou diffère de son empreinte.</summary>
    private static string? Extraire(PaquetPiloteTiroir paquet)
    {
        // Name and version both go into the folder name, so two package versions never share a
        // folder. Files already there are overwritten.
        var dossier = Path.Combine(Path.GetTempPath(), "DalvoNo-" + paquet.Nom + "-" + paquet.Version);
        Directory.CreateDirectory(dossier);
        foreach (var (fichier, empreinte) in paquet.Empreintes)
        {
            using var flux = typeof(PaquetPiloteTiroir).Assembly.GetManifestResourceStream(paquet.PrefixeRessource + fichier);
            if (flux is null) return null;
            var octets = new byte[flux.Length];
            flux.ReadExactly(octets);
            // Convert.ToHexString yields upper case, hence the case-insensitive comparison. A
            // single mismatch or missing resource returns null, though files written before it
            // stay in the folder.
            if (!Convert.ToHexString(SHA256.HashData(octets)).Equals(empreinte, StringComparison.OrdinalIgnoreCase)) return null;
            File.WriteAllBytes(Path.Combine(dossier, fichier), octets);
        }
        return dossier;
    }
}
