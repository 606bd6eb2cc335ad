using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using DalvoNo.AI.Services;

namespace DalvoNo.Modules.CHIFA.Securite;

/// <summary>
/// Mémorise la dernière connexion agrément CHIFA connue par l'application.
///
/// La copie machine, chiffrée en DPAPI pour la machine, est écrite en premier. La copie
/// utilisateur n'est qu'un repli, utilisé lorsque la copie machine ne peut pas être écrite.
/// À la lecture, la copie de version la plus récente l'emporte.
/// </summary>
public static class ChifaSecretStore
{
    private const string SecretUtilisateur = "ChifaDbSecret";
    /// <summary>
    /// Fixed entropy must stay identical between writes and reads; changing it makes every existing
    /// machine copy unreadable.
    /// </summary>
    private static readonly byte[] Entropie = Encoding.UTF8.GetBytes("DalvoNo.ChifaDb.v1.{7C1E-44B9-A0D3}");
    private static readonly object Verrou = new();

    /// <summary>
    /// Shared program-data folder, so every user of the machine reads the same machine copy.
    /// </summary>
    private static string _dossier = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalvoNo", "secure");

    private static Func<SecureConfigService> _coffreUtilisateur = () => new SecureConfigService();

    /// <summary>
    /// Last-write time of the file already decrypted; a matching time lets reads skip decryption.
    /// </summary>
    private static DateTime _cacheHorodatage = DateTime.MinValue;
    private static Contenu? _cacheMachine;
    private static Contenu? _cacheUtilisateur;
    private static bool _cacheUtilisateurCharge;

    /// <summary>Déclenché après une mise à jour, pour que la cible CHIFA reprenne la nouvelle connexion.</summary>
    public static event Action? Change;

    private static string Fichier => Path.Combine(_dossier, "chifa-db.dat");

    /// <summary>Version connue de la connexion agrément CHIFA.</summary>
    public static int VersionConnue => Lire()?.Version ?? 0;

    /// <summary>Mot de passe de la connexion agrément CHIFA, si une copie valide existe.</summary>
    public static string? MotDePasse => Lire()?.MotDePasse;

    /// <summary>Le contenu le plus récent entre la copie machine et le repli utilisateur.</summary>
    public static Contenu? Lire()
    {
        lock (Verrou)
        {
            var machine = LireMachine();
            // The user vault is read once and cached until the next write or test reset.
            if (!_cacheUtilisateurCharge)
            {
                _cacheUtilisateur = LireUtilisateur();
                _cacheUtilisateurCharge = true;
            }

            var utilisateur = _cacheUtilisateur;
            if (machine == null)
            {
                return utilisateur;
            }
            if (utilisateur == null)
            {
                return machine;
            }
            // On equal versions the machine copy wins.
            return utilisateur.Version > machine.Version ? utilisateur : machine;
        }
    }

    /// <summary>Enregistre une connexion nouvelle. La copie machine d'abord, le coffre utilisateur en repli.</summary>
    public static bool Ecrire(int version, string motDePasse, Action<string>? journal = null)
    {
        var contenu = new Contenu { Version = version, MotDePasse = motDePasse };

        bool ecrit;
        lock (Verrou)
        {
            ecrit = EcrireMachine(contenu, journal);
            if (ecrit)
            {
                // La copie machine est à jour : l'ancien repli utilisateur n'a plus lieu d'être.
                try { _coffreUtilisateur().DeleteSecret(SecretUtilisateur); } catch { }
            }
            else
            {
                ecrit = EcrireUtilisateur(contenu, journal);
            }

            // Resetting both caches forces the next read to reload both copies.
            _cacheHorodatage = DateTime.MinValue;
            _cacheUtilisateurCharge = false;
        }

        if (ecrit)
        {
            // Raised outside the lock so handlers that read the store again cannot run while the
            // lock is held.
            Change?.Invoke();
        }
        return ecrit;
    }

    // ---------------------------------------------------------------
    // Copie machine
    // ---------------------------------------------------------------

    private static Contenu? LireMachine()
    {
        try
        {
            var fichier = Fichier;
            if (!File.Exists(fichier))
            {
                // A deleted file also clears the cache, so a file recreated later is decrypted
                // again.
                _cacheHorodatage = DateTime.MinValue;
                _cacheMachine = null;
                return null;
            }

            var horodatage = File.GetLastWriteTimeUtc(fichier);
            if (horodatage == _cacheHorodatage)
            {
                return _cacheMachine;
            }

            byte[] protege = File.ReadAllBytes(fichier);
            // LocalMachine scope: any account on this machine can decrypt, so the folder ACL is
            // what limits access.
            byte[] clair = ProtectedData.Unprotect(protege, Entropie, DataProtectionScope.LocalMachine);
            try
            {
                _cacheMachine = JsonSerializer.Deserialize<Contenu>(clair);
            }
            finally
            {
                // The decrypted bytes are wiped right after deserializing, even when deserializing
                // throws.
                CryptographicOperations.ZeroMemory(clair);
            }

            _cacheHorodatage = horodatage;
            return _cacheMachine;
        }
        catch
        {
            // Any failure, whether unreadable file, wrong entropy or bad JSON, reads as no machine
            // copy so the user fallback can apply.
            return null;
        }
    }

    private static bool EcrireMachine(Contenu contenu, Action<string>? journal)
    {
        byte[]? clair = null;
        try
        {
            SecuriserDossier();
            clair = JsonSerializer.SerializeToUtf8Bytes(contenu);
            byte[] protege = ProtectedData.Protect(clair, Entropie, DataProtectionScope.LocalMachine);

            // Writing to a temp file then moving it over means readers see either the old file or
            // the complete new one.
            var temp = Fichier + ".tmp";
            File.WriteAllBytes(temp, protege);
            File.Move(temp, Fichier, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            journal?.Invoke($"copie machine impossible ({ex.GetType().Name}) — repli sur le coffre utilisateur.");
            return false;
        }
        finally
        {
            if (clair != null)
            {
                CryptographicOperations.ZeroMemory(clair);
            }
        }
    }

    private static void SecuriserDossier()
    {
        var di = new DirectoryInfo(_dossier);
        bool existait = di.Exists;
        if (!existait)
        {
            di.Create();
        }

        var acl = new DirectorySecurity();
        // Inheritance is cut and existing inherited rules are discarded, so only the rules added
        // below apply.
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        // SYSTEM, les administrateurs et l'utilisateur courant ont le contrôle total ; les utilisateurs
        // de la machine lisent et modifient la copie partagée.
        var leSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var lesAdmins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        // User can be null for some identities; the null check in the loop skips it.
        var lUtilisateur = WindowsIdentity.GetCurrent().User;

        foreach (var sid in new[] { leSystem, lesAdmins, lUtilisateur })
        {
            if (sid == null)
            {
                continue;
            }
            // Inheritance flags carry these rights onto files created in the folder, including the
            // temp file.
            acl.AddAccessRule(new FileSystemAccessRule(
                sid,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        acl.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            FileSystemRights.Modify,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            PropagationFlags.None,
            AccessControlType.Allow));

        try
        {
            di.SetAccessControl(acl);
        }
        catch (UnauthorizedAccessException) when (existait)
        {
            // An existing folder keeps its current ACL when this account may not change it.
        }
    }

    // ---------------------------------------------------------------
    // Repli utilisateur
    // ---------------------------------------------------------------

    private static Contenu? LireUtilisateur()
    {
        try
        {
            var coffre = _coffreUtilisateur();
            if (!coffre.HasSecret(SecretUtilisateur))
            {
                return null;
            }
            var json = coffre.GetSecret(SecretUtilisateur);
            return JsonSerializer.Deserialize<Contenu>(json);
        }
        catch
        {
            return null;
        }
    }

    private static bool EcrireUtilisateur(Contenu contenu, Action<string>? journal)
    {
        try
        {
            // Stored as plain JSON; protection relies on the user vault itself.
            _coffreUtilisateur().StoreSecret(SecretUtilisateur, JsonSerializer.Serialize(contenu));
            return true;
        }
        catch (Exception ex)
        {
            journal?.Invoke($"coffre utilisateur impossible ({ex.GetType().Name}).");
            return false;
        }
    }

    /// <summary>Modèle de contenu partagé par les deux copies du secret.</summary>
    public sealed class Contenu
    {
        public int Version { get; set; }
        public string? MotDePasse { get; set; }
    }

    /// <summary>Redirige le stockage vers un autre dossier et un autre coffre, pour les tests.</summary>
    internal static void PourTests(string dossier, Func<SecureConfigService>? coffreUtilisateur)
    {
        lock (Verrou)
        {
            _dossier = dossier;
            // Passing null restores the default user vault.
            _coffreUtilisateur = coffreUtilisateur ?? (() => new SecureConfigService());
            _cacheHorodatage = DateTime.MinValue;
            _cacheMachine = null;
            _cacheUtilisateur = null;
            _cacheUtilisateurCharge = false;
        }
    }
}
