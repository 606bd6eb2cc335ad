/*
 * Decrypts an off-site copy into a plaintext file under the temp folder and describes it as a
 * CopieRestaurable. The database name and creation time come from the file name when it follows
 * the backup naming pattern. A recovery PEM key, when given, is used instead of this machine's
 * stored key. A decryption, I/O or argument failure deletes the partial plaintext and returns a
 * null copy with a message. The plaintext stays on disk until Effacer is called with CheminBackup.
 */
using System.IO;
using System.Security.Cryptography;

namespace DalvoNo.Infrastructure.Database.HorsSite;

/// <summary>Copie hors site déchiffrée, prête à restaurer comme une sauvegarde locale.</summary>
public sealed class CopieRestaurable
{
    public string Base { get; init; } = "";
    public string CheminBackup { get; init; } = "";
    public DateTime CreeLeUtc { get; init; }
    public long TailleOctets { get; init; }
}

/// <summary>
/// Restauration d'une copie hors site (.sphs) téléchargée du portail : déchiffrée avec la clé de
/// recouvrement (.pem) si elle est donnée, sinon avec la clé de ce poste, dans un fichier temporaire.
/// </summary>
public static class RestaurationHorsSite
{
    public static async Task<(CopieRestaurable? Copie, string Message)> PreparerAsync(
        string copie, string? cleRecouvrement, EmbeddedPostgresService service)
    {
        // Only the last extension is stripped, so a copy named base_yyyyMMdd_HHmmss.backup.sphs
        // keeps the .backup suffix that the pattern below expects.
        var nom = Path.GetFileNameWithoutExtension(copie);
        var clair = Path.Combine(Path.GetTempPath(), "DalvoNo-restauration", nom);
        Directory.CreateDirectory(Path.GetDirectoryName(clair)!);
        try
        {
            await using (var entree = File.OpenRead(copie))
            await using (var sortie = File.Create(clair))
            {
                if (cleRecouvrement != null)
                {
                    using var rsa = RSA.Create();
                    rsa.ImportFromPem(await File.ReadAllTextAsync(cleRecouvrement));
                    ChiffrementSauvegarde.DechiffrerParRecouvrement(entree, sortie, rsa);
                }
                else if (CleSauvegardeStore.Lire() is { } cle)
                    ChiffrementSauvegarde.Dechiffrer(entree, sortie, cle);
                else
                    throw new CryptographicException("clé de sauvegarde de ce poste introuvable — utilisez la clé de recouvrement.");
            }
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or ArgumentException)
        {
            // File.Create may already have written part of the plaintext, so it is removed before
            // the failure is reported.
            Effacer(clair);
            return (null, "Copie illisible : " + ex.Message);
        }
        // The greedy (.+) still leaves the stamp to the anchored tail, so
        // ma_base_yyyyMMdd_HHmmss.backup gives the base ma_base. A name that does not match falls
        // back to the service's database and to the copy's last write time. The stamp is taken as
        // UTC as written, without conversion.
        var m = System.Text.RegularExpressions.Regex.Match(nom, @"^(.+)_(\d{8}_\d{6})\.backup$");
        return (new CopieRestaurable
        {
            Base = m.Success ? m.Groups[1].Value : service.Database,
            CheminBackup = clair,
            CreeLeUtc = m.Success ? DateTime.SpecifyKind(DateTime.ParseExact(m.Groups[2].Value, "yyyyMMdd_HHmmss",
                System.Globalization.CultureInfo.InvariantCulture), DateTimeKind.Utc) : File.GetLastWriteTimeUtc(copie),
            TailleOctets = new FileInfo(clair).Length,
        }, "Copie déchiffrée.");
    }

    /// <summary>Supprime le clair d'une copie déchiffrée.</summary>
    public static void Effacer(string chemin)
    {
        // Deleting a file that is already gone does not throw. A locked or forbidden file is left
        // in place silently.
        try { File.Delete(chemin); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
