using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalvoNo.Modules.Support;

/// <summary>
/// Manifeste d'un bundle de signalement hors ligne. Sérialisé en JSON <b>dans</b> le bundle.
///
/// Pourquoi un ZIP unique plutôt que des fichiers indépendants : le bundle est un objet
/// <b>atomique</b> — le manifeste et toutes ses pièces jointes doivent rester ensemble tant que
/// le portail n'a pas confirmé réception (sinon on se retrouve avec un diagnostic orphelin sans
/// capture d'écran, ou l'inverse). Une enveloppe zip unique chiffrée et posée dans le spool
/// garantit ce caractère indivisible.
///
/// Les pièces jointes sont stockées <b>telles quelles</b> dans le zip, avec leur type MIME déclaré
/// par le manifeste (<see cref="IssueAttachmentEntry.ContentType"/>), pas celui deviné à l'envoi.
/// </summary>
public sealed class IssueReportManifest
{
    /// <summary>Identifiant local du bundle — sert de nom de fichier dans le spool.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Bug ou suggestion.</summary>
    public IssueReportKind Kind { get; set; }

    /// <summary>Horodatage local de la capture (avant envoi).</summary>
    public DateTime CreatedAt { get; set; }

    public string? Title { get; set; }

    public string? Description { get; set; }

    /// <summary>Version applicative au moment du signalement.</summary>
    public string? AppVersion { get; set; }

    /// <summary>Métadonnées techniques (écran actif, utilisateur, mode install, trace d'exception, runtime): clé arbitraire → valeur. Conservées <b>dans</b> le manifeste pour que les rapports hors ligne soient lisibles tels quels.</summary>
    public Dictionary<string, string> Diagnostics { get; set; } = new();

    public List<IssueAttachmentEntry> Attachments { get; set; } = new();
}

/// <summary>Métadonnées d'une pièce jointe dans le manifeste (le fichier réel est le membre du même nom dans le ZIP chiffré).</summary>
public sealed class IssueAttachmentEntry
{
    public string? FileName { get; set; }

    public string? ContentType { get; set; }

    public IssueAttachmentKind Kind { get; set; }

    public long SizeBytes { get; set; }
}

/// <summary>Pièce jointe brute, prête à écrire dans le ZIP.</summary>
public sealed class IssueAttachmentBlob
{
    public string FileName { get; set; } = null!;

    public string? ContentType { get; set; }

    public IssueAttachmentKind Kind { get; set; }

    public byte[] Data { get; set; } = null!;
}

/// <summary>
/// Spool de signalements hors ligne. Emplacement: <c>%LOCALAPPDATA%\DalvoNo\issue-reports</c>.
///
/// Format d'un bundle (<c>{Id}.spr</c>): l'enveloppe elle-même est chiffrée via DPAPI, portée de
/// l'utilisateur courant uniquement:
/// <code>
///   [clair]  ProtectedData.Unprotect(octets du fichier .spr)
///   [clair]  ZIP { "report.json": &lt;IssueReportManifest&gt;, "&lt;FileName&gt;": octets piece jointe, ... }
/// </code>
/// Chiffrer l'enveloppe entière (plutôt que deux fichiers, manifeste chiffré + captures en clair
/// à côté) évite un état partiellement écrit que l'uploader tenterait d'envoyer sans avoir
/// toutes les pièces jointes.
/// </summary>
public static class IssueReportSpool
{
    private const string BundleExtension = ".spr";

    // Entropie scopée à cette application: protège contre une confusion avec un autre secret
    // éventuel protégé par DPAPI pour le même utilisateur, sans avoir besoin de gérer un
    // PIN/passphrase par poste.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DalvoNo.IssueReport.v1");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// This folder is the only queue location used by writer, reader and uploader; dead bundles
    /// live in a subfolder and are not matched by the non-recursive enumeration.
    /// </summary>
    public static string QueueDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DalvoNo", "issue-reports");

    /// <summary>Déclenché après chaque écriture/suppression de bundle — l'uploader s'en sert pour lancer l'envoi en arrière-plan aussitôt qu'un signalement est créé.</summary>
    public static event Action? QueueChanged;

    /// <summary>
    /// Écrit un bundle atomiquement: crée d'abord un fichier <c>.tmp</c> complet, puis le
    /// déplace au lieu de laisser un <c>.spr</c> à moitié écrit en cas de coupure à l'écriture (l'uploader ne regarde que les
    /// <c>.spr</c>, ne tentera jamais d'envoyer un brouillon).
    /// </summary>
    public static string? WriteBundle(IssueReportManifest manifest, IReadOnlyList<IssueAttachmentBlob> blobs)
    {
        try
        {
            blobs ??= Array.Empty<IssueAttachmentBlob>();
            // The manifest lists only attachments with data, matching exactly the members written
            // below, so empty blobs appear in neither.
            manifest.Attachments = blobs
                .Where(b => b?.Data is { Length: > 0 })
                .Select(b => new IssueAttachmentEntry
                {
                    FileName = b.FileName,
                    ContentType = b.ContentType,
                    Kind = b.Kind,
                    SizeBytes = b.Data.Length,
                })
                .ToList();

            byte[] envelope;
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps the memory stream usable after the archive is disposed; the
                // archive must be disposed before ToArray so its central directory is written.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
                {
                    // Level = NoCompression: les pièces jointes (images, audio) sont en général déjà
                    // compressées — un second deflate gaspille surtout du CPU local.
                    using (var reportEntry = zip.CreateEntry("report.json", CompressionLevel.NoCompression).Open())
                    {
                        var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions);
                        reportEntry.Write(manifestBytes, 0, manifestBytes.Length);
                    }

                    foreach (var blob in blobs)
                    {
                        if (blob?.Data is not { Length: > 0 })
                        {
                            continue;
                        }

                        // Two blobs with the same FileName create duplicate members; the reader
                        // then keeps only the last one for that name.
                        using (var entry = zip.CreateEntry(blob.FileName, CompressionLevel.NoCompression).Open())
                        {
                            entry.Write(blob.Data, 0, blob.Data.Length);
                        }
                    }
                }

                envelope = ms.ToArray();
            }

            // CurrentUser scope means only the same Windows user can decrypt; a bundle copied to
            // another account cannot be read and is sent to the dead folder.
            var encrypted = ProtectedData.Protect(envelope, Entropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(QueueDirectory);
            var finalPath = Path.Combine(QueueDirectory, manifest.Id + BundleExtension);
            var tempPath = finalPath + ".tmp";
            File.WriteAllBytes(tempPath, encrypted);
            // An existing bundle with the same Id is replaced; this is not a single atomic step,
            // so a failure between delete and move leaves only the .tmp file.
            if (File.Exists(finalPath))
            {
                File.Delete(finalPath);
            }

            File.Move(tempPath, finalPath);
            // The event fires only after the final .spr exists, so a listener never sees a partial
            // bundle; a listener's exception cannot turn a saved bundle into a null result.
            try { QueueChanged?.Invoke(); } catch { }
            return finalPath;
        }
        catch
        {
            // Null means nothing usable was queued, whatever failed: encryption, disk or
            // serialization.
            return null;
        }
    }

    /// <summary>Lit un bundle et déchiffre son zip: retourne le manifeste JSON et chaque pièce jointe dans l'ordre de lecture du zip. Retourne <c>false</c> si le fichier est illisible/corrompu.</summary>
    public static bool TryReadBundle(string path, out IssueReportManifest? manifest, out Dictionary<string, byte[]> files)
    {
        manifest = null;
        // Member names compare case-insensitively, matching how the manifest file names are looked
        // up on upload.
        files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var encrypted = File.ReadAllBytes(path);
            var envelope = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            using var ms = new MemoryStream(envelope);
            using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
            foreach (var entry in zip.Entries)
            {
                using var es = entry.Open();
                using var buffer = new MemoryStream();
                es.CopyTo(buffer);
                var data = buffer.ToArray();
                if (string.Equals(entry.FullName, "report.json", StringComparison.OrdinalIgnoreCase))
                {
                    manifest = JsonSerializer.Deserialize<IssueReportManifest>(data, JsonOptions);
                }
                else
                {
                    files[entry.FullName] = data;
                }
            }

            // A bundle without report.json counts as unreadable even if its attachments decrypted.
            return manifest is not null;
        }
        catch
        {
            manifest = null;
            // On failure the outputs are reset, so a caller never gets a half-filled dictionary
            // from a bundle that broke midway.
            files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            return false;
        }
    }

    public static void DeleteBundle(string path)
    {
        try { File.Delete(path); } catch { }
        try { QueueChanged?.Invoke(); } catch { }
    }

    /// <summary>Déplace un bundle impossible à envoyer dans <c>%LOCALAPPDATA%\DalvoNo\issue-reports\dead</c>, hors de la surveillance de l'uploader — évite une tempête de nouvelles tentatives sur un fichier qui ne peut plus jamais réussir. Si le déplacement échoue, le bundle est supprimé.</summary>
    public static void DeadLetter(string path)
    {
        try
        {
            var deadDir = Path.Combine(QueueDirectory, "dead");
            Directory.CreateDirectory(deadDir);
            // A dead bundle with the same name is replaced, keeping one copy per Id.
            var target = Path.Combine(deadDir, Path.GetFileName(path));
            if (File.Exists(target))
            {
                File.Delete(target);
            }

            File.Move(path, target);
        }
        catch
        {
            // Deleting on a failed move still removes the bundle from the queue, so it cannot be
            // retried forever.
            try { File.Delete(path); } catch { }
        }

        try { QueueChanged?.Invoke(); } catch { }
    }

    public static IReadOnlyList<string> PendingBundles()
    {
        try
        {
            return Directory.Exists(QueueDirectory)
                ? Directory.EnumerateFiles(QueueDirectory, "*" + BundleExtension).ToList()
                : new List<string>();
        }
        catch
        {
            return new List<string>();
        }
    }

public static int PendingCount()
    {
        try
        {
            return Directory.Exists(QueueDirectory)
                ? Directory.EnumerateFiles(QueueDirectory, "*" + BundleExtension).Count()
                : 0;
        }
        catch
        {
            return 0;
        }
    }
}
