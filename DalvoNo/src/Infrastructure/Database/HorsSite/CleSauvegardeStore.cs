using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DalvoNo.Infrastructure.Database.HorsSite;

/// <summary>
/// Clé maître des sauvegardes chiffrées du poste, posée à l'écart des documents.
/// Protection DPAPI machine : l'entropie couple la clé au produit sur cette machine.
/// </summary>
public static class CleSauvegardeStore
{
    private static string _dossier = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "DalvoNo", "secure-sauvegarde");

    public static string Dossier => _dossier;

    private static string Fichier => Path.Combine(_dossier, "cle-hors-site.dat");

    // Un octet qui change rend illisible la clé déjà enregistrée sur les postes ;
    // les copies déjà déposées ne s'ouvrent alors plus que par la clé de recouvrement.
    private static readonly byte[] Entropie =
        Encoding.UTF8.GetBytes("DalvoNo.SauvegardeHorsSite.v1.{3B9A-41E2-8C5D}");

    private static readonly object Verrou = new();

    /// <summary>Sans créer : null sur un poste sans clé ou dont la clé est illisible.</summary>
    public static byte[]? Lire()
    {
        lock (Verrou)
        {
            try
            {
                // Any failure (no file, another machine, changed entropy, no rights) gives null
                // here and never creates a key.
                var brut = ProtectedData.Unprotect(File.ReadAllBytes(Fichier), Entropie, DataProtectionScope.LocalMachine);
                // Only a 32-byte key is accepted, the size the encryption requires.
                return brut.Length == 32 ? brut : null;
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// La clé maître du poste ; créée au premier besoin. null si elle ne peut être ni lue ni créée.
    /// </summary>
    public static byte[]? ObtenirOuCreer(Action<string>? journal = null)
    {
        lock (Verrou)
        {
            try
            {
                if (File.Exists(Fichier))
                {
                    try
                    {
                        var brut = ProtectedData.Unprotect(File.ReadAllBytes(Fichier), Entropie, DataProtectionScope.LocalMachine);
                        if (brut.Length == 32) return brut;
                        journal?.Invoke("clé hors site de taille inattendue — remplacée.");
                    }
                    catch (UnauthorizedAccessException)
                    {
                        journal?.Invoke("clé hors site inaccessible à ce compte (réservée à la tâche planifiée SYSTEM et aux administrateurs).");
                        return null; // Ne pas remplacer une clé que ce compte ne peut pas lire.
                    }
                    catch (CryptographicException)
                    {
                        journal?.Invoke("clé hors site illisible (copiée d'un autre poste ?) — mise de côté, nouvelle clé ; les copies déjà déposées s'ouvrent par la clé de recouvrement.");
                    }

                    // The unreadable key is renamed with a timestamp, not deleted, and the rename
                    // overwrites any file of the same name.
                    File.Move(Fichier, Fichier + $".illisible-{DateTime.Now:yyyyMMdd-HHmmss}", true);
                }

                // The folder ACL is set before the new key is written into it.
                DossierProtege.Securiser(_dossier);
                var cle = RandomNumberGenerator.GetBytes(32);
                var tmp = Fichier + ".tmp";
                // Writing to a temporary file and then moving it means a crash never leaves a
                // half-written key under the final name.
                File.WriteAllBytes(tmp, ProtectedData.Protect(cle, Entropie, DataProtectionScope.LocalMachine));
                File.Move(tmp, Fichier, true);
                journal?.Invoke("clé hors site créée.");
                return cle;
            }
            catch (Exception ex)
            {
                journal?.Invoke("clé hors site impossible à créer (" + ex.GetType().Name + ").");
                return null;
            }
        }
    }

    /// <summary>
    /// Changing the folder under the lock keeps it from moving while a read or create is running.
    /// </summary>
    internal static void PourTests(string dossier)
    {
        lock (Verrou) { _dossier = dossier; }
    }
}
