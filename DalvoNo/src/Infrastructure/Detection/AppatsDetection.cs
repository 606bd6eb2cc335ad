using System.IO;
using System.Text;

namespace DalvoNo.Infrastructure.Detection;

/// <summary>
/// Les fichiers-appât : des fichiers posés dans les dossiers qu'on veut défendre, dont le
/// moindre changement est un signe fort de rançongiciel.
///
/// Choix délibérés :
/// - Le nom commence par <c>!!!_</c> : ordre alphabétique en tête de dossier, là où le
///   rançongiciel travaille en premier.
/// - Les extensions sont celles des documents qu'un rançongiciel vise d'abord (Word, Excel,
///   images). Le piège est le contenu, pas le nom.
/// - Déterministes : le contenu est calculé depuis une graine fixe (pas d'<c>Random</c>) — un
///   fichier-appât posé aujourd'hui sert encore demain, et son empreinte est stable d'une
///   exécution à l'autre.
///
/// Deux usages : <see cref="Poser"/> remet en place ce qui manque ou a été altéré ;
/// <see cref="Verifier"/> dit si un appât a été touché depuis qu'il a été posé
/// (<see cref="EtatAppat"/>).
/// </summary>
public static class AppatsDetection
{
    /// <summary>Préfixe des noms des fichiers-appât.</summary>
    public const string Prefixe = "!!!_DalvoNo_ne_pas_toucher";

    /// <summary>Filtre de surveillance : tous les appâts d'un dossier.</summary>
    public static string FiltreNom => Prefixe + ".*";

    /// <summary>Taille en octets de chaque fichier-appât.</summary>
    public const int TailleOctets = 64 * 1024;

    /// <summary>Extensions posées dans chaque dossier surveillé.</summary>
    public static readonly string[] Extensions = [".docx", ".xlsx", ".jpg"];

    /// <summary>Chemins des appâts d'un dossier, sans poser quoi que ce soit.</summary>
    public static IEnumerable<string> CheminsPour(string dossier)
        => Extensions.Select(ext => Path.Combine(dossier, Prefixe + ext));

    /// <summary>Vrai si ce nom ou chemin est un fichier-appât.</summary>
    public static bool EstNomAppat(string nomOuChemin)
        => Path.GetFileName(nomOuChemin ?? "")
               .StartsWith(Prefixe + ".", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Octets d'un fichier-appât pour un chemin donné (le chemin entre dans la graine, pour que
    /// deux appâts de même taille n'aient pas le même contenu).
    /// </summary>
    public static byte[] Contenu(string chemin)
    {
        // The header is plain readable text so anyone who opens the file sees why it exists. It
        // must stay byte-for-byte stable, because it is part of the fingerprint.
        var tete = Encoding.UTF8.GetBytes(
            "DalvoNo — fichier de surveillance anti-rançongiciel. Ne pas modifier, renommer ni " +
            "supprimer : toute modification déclenche une alerte au pharmacien. Il est reposé " +
            "automatiquement s'il manque.\r\n");
        var buffer = new byte[TailleOctets];
        Buffer.BlockCopy(tete, 0, buffer, 0, Math.Min(tete.Length, buffer.Length));
        // The seed is normalised to lower case with backslashes, so "C:/X/A.docx" and
        // "c:\x\a.docx" give the same bytes. Without this, a folder seen under a different
        // spelling would look modified.
        var graine = System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(chemin.ToLowerInvariant().Replace('/', '\\')));
        // SHA-256 en chaîne sur la graine : déterministe, réparti — ce n'est pas un chiffrement,
        // juste un contenu reproductible sans dépendance à un RNG.
        var etape = new byte[graine.Length + 4];
        // The buffer is 36 bytes: the 32-byte seed followed by a 4-byte counter. Only the counter
        // changes from one block to the next.
        Buffer.BlockCopy(graine, 0, etape, 0, graine.Length);
        // Filling starts right after the header. With a 64 KiB buffer (65,536 bytes), about
        // (65,536 − header length) / 32 blocks of 32 bytes are written, and the last one is cut
        // short.
        for (int off = tete.Length, i = 0; off < buffer.Length; i++)
        {
            // The counter is written in the machine's byte order, which is part of what the
            // content depends on.
            BitConverter.TryWriteBytes(etape.AsSpan(graine.Length), i);
            var bloc = System.Security.Cryptography.SHA256.HashData(etape);
            // This clamps the last block so that exactly TailleOctets bytes are written and none
            // spill past the end.
            var n = Math.Min(bloc.Length, buffer.Length - off);
            Buffer.BlockCopy(bloc, 0, buffer, off, n);
            off += n;
        }
        return buffer;
    }

    /// <summary>Empreinte SHA-256 (hex majuscules) d'un contenu.</summary>
    public static string EmpreinteDe(byte[] contenu)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(contenu));

    /// <summary>
    /// État d'un appât par rapport à son état attendu : présent et intact, présent mais
    /// modifié, absent, ou présent mais illisible.
    /// </summary>
    public static EtatAppat Verifier(string chemin, string empreinteAttendue)
    {
        try
        {
            if (!File.Exists(chemin))
                return EtatAppat.Absent;
            // Sharing ReadWrite and Delete lets the bait be read while another process holds it
            // open, so checking the bait does not block or fail that process.
            using var flux = new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var empreinte = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(flux));
            // The comparison ignores case, so a stored fingerprint in lower-case hex still matches
            // the upper-case output of ToHexString.
            return string.Equals(empreinte, empreinteAttendue, StringComparison.OrdinalIgnoreCase)
                ? EtatAppat.Intact
                : EtatAppat.Modifie;
        }
        catch (IOException)
        {
            // A bait that is locked or denied is reported as unreadable rather than absent. Poser
            // then tries to rewrite it.
            return EtatAppat.Illisible;
        }
        catch (UnauthorizedAccessException)
        {
            return EtatAppat.Illisible;
        }
    }

    /// <summary>
    /// Pose (ou repose) les fichiers-appât d'un dossier : intact → rien ; modifié ou
    /// illisible → on restaure le contenu attendu ; absent → on le crée. Retourne la liste des
    /// appâts en place.
    /// </summary>
    public static List<Appat> Poser(string dossier, DateTime maintenant, Action<string>? journal = null)
    {
        var poses = new List<Appat>();
        // An empty, blank or missing folder places nothing and returns an empty list instead of
        // creating the folder.
        if (string.IsNullOrWhiteSpace(dossier) || !Directory.Exists(dossier))
            return poses;
        foreach (var chemin in CheminsPour(dossier))
        {
            // The expected content is rebuilt from the path on every call, so no stored copy is
            // needed to restore a bait.
            var contenu = Contenu(chemin);
            var empreinte = EmpreinteDe(contenu);
            try
            {
                var etat = Verifier(chemin, empreinte);
                if (etat == EtatAppat.Intact)
                {
                    poses.Add(new Appat { Chemin = chemin, Empreinte = empreinte, PoseLe = maintenant });
                    continue;
                }

                // Absent : on crée. Modifié ou illisible : on lève les attributs et on remet
                // le contenu attendu.
                if (etat != EtatAppat.Absent)
                {
                    // Clearing attributes first lets WriteAllBytes overwrite a file left read-only
                    // or hidden. Failure here is ignored, and the write below decides the outcome.
                    try { File.SetAttributes(chemin, FileAttributes.Normal); } catch { }
                }
                File.WriteAllBytes(chemin, contenu);
                // NotContentIndexed keeps the indexing service from reading the bait. Otherwise
                // that reading would add file activity around it.
                try { File.SetAttributes(chemin, FileAttributes.NotContentIndexed); } catch { }
                journal?.Invoke($"Appât {(etat == EtatAppat.Absent ? "posé" : "reposé (" + etat + ")")} : {chemin}");
                poses.Add(new Appat { Chemin = chemin, Empreinte = empreinte, PoseLe = maintenant });
            }
            catch (Exception ex)
            {
                // A failure on one bait is logged and skipped, so the other extensions are still
                // placed. The returned list then holds only the baits actually in place.
                journal?.Invoke($"Appât impossible à poser dans {dossier} : {ex.Message}");
            }
        }
        return poses;
    }
}
