/*
 * Stores the agent key obtained at pairing in one file at AgentOptions.CheminCle, encrypted so
 * that only this machine can read it back. Ecrire encodes the key as UTF-8, seals it with DPAPI in
 * LocalMachine scope on Windows or with the nested AES-GCM helper elsewhere, and writes the bytes.
 * Lire undoes the same steps and turns any failure into null, so callers handle an unreadable key
 * the same way as an absent one.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalvoNo.Officine.Agent.Services;

public class AgentKeyStore
{
    /// <summary>
    /// Used as DPAPI entropy, in the AES key hash and as AES-GCM associated data, so changing these
    /// bytes makes every existing key file unreadable.
    /// </summary>
    private static readonly byte[] Entropie = Encoding.UTF8.GetBytes("DalvoNo.Officine.Agent.v1");

    private ILogger<AgentKeyStore> _logger;

    private readonly AgentOptions options;

    public AgentKeyStore(IOptions<AgentOptions> options, ILogger<AgentKeyStore> logger)
    {
        _logger = logger;
        this.options = options.Value;
    }

    public bool ClePresente => File.Exists(options.CheminCle);

    public string? Lire()
    {
        if (!ClePresente)
            return null;
        try
        {
            byte[] cache = File.ReadAllBytes(options.CheminCle);
            // This platform check must match the one in Ecrire, because a DPAPI blob cannot be
            // opened by CoffreMachine and a CoffreMachine blob cannot be opened by DPAPI.
            byte[] texte = OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(cache, Entropie, DataProtectionScope.LocalMachine)
                : CoffreMachine.Ouvrir(cache, options.MachineId);
            return Encoding.UTF8.GetString(texte);
        }
        catch (Exception ex)
        {
            // A corrupt or truncated file, another machine, a changed MachineId or altered bytes
            // all end here, and returning null leads the caller to treat the key as missing.
            _logger.LogError(ex, "AgentKey illisible ({Chemin}) — ré-enrôlement nécessaire.", options.CheminCle);
            return null;
        }
    }

    public void Ecrire(string agentKey)
    {
        // GetFullPath ensures that a bare relative file name still yields a parent directory, so
        // GetDirectoryName is not null here.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(options.CheminCle))!);
        byte[] clair = Encoding.UTF8.GetBytes(agentKey);
        byte[] cache = OperatingSystem.IsWindows()
            ? ProtectedData.Protect(clair, Entropie, DataProtectionScope.LocalMachine)
            : CoffreMachine.Fermer(clair, options.MachineId);
        File.WriteAllBytes(options.CheminCle, cache);
        // On Unix, the file is narrowed to owner read and write after it is written.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(options.CheminCle, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        _logger.LogInformation("AgentKey enregistrée ({Chemin}).", options.CheminCle);
    }

    /// <summary>
    /// Hors Windows, DPAPI n'existe pas : la portée « LocalMachine » (tout compte de ce poste, aucun autre poste)
    /// est rendue par AES-GCM sous une clé tirée de l'identifiant de machine de l'agent (<see cref="AgentOptions.MachineId"/>)
    /// mêlé à la même entropie ; le fichier n'est lisible que par son propriétaire.
    /// </summary>
    private static class CoffreMachine
    {
        /// <summary>
        /// The 32-byte AES key is the SHA-256 of the MachineId bytes followed by the entropy, so
        /// the same MachineId always yields the same key.
        /// </summary>
        private static byte[] Cle(string machineId) =>
            SHA256.HashData(Encoding.UTF8.GetBytes(machineId).Concat(Entropie).ToArray());

        public static byte[] Fermer(byte[] clair, string machineId)
        {
            var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
            var tag = new byte[AesGcm.TagByteSizes.MaxSize];
            var chiffre = new byte[clair.Length];
            using (var aes = new AesGcm(Cle(machineId), tag.Length))
                aes.Encrypt(nonce, clair, chiffre, tag, Entropie);
            // The layout is a 12-byte nonce, a 16-byte tag, then ciphertext the same length as the
            // plaintext, so a 40-byte key is stored as 68 bytes.
            return [.. nonce, .. tag, .. chiffre];
        }

        public static byte[] Ouvrir(byte[] cache, string machineId)
        {
            // This reads the layout written by Fermer. A blob shorter than 28 bytes throws when it
            // is sliced, and a wrong key or altered byte makes Decrypt throw; Lire catches both.
            var nonce = cache.AsSpan(0, AesGcm.NonceByteSizes.MaxSize);
            var tag = cache.AsSpan(nonce.Length, AesGcm.TagByteSizes.MaxSize);
            var chiffre = cache.AsSpan(nonce.Length + tag.Length);
            var clair = new byte[chiffre.Length];
            using var aes = new AesGcm(Cle(machineId), tag.Length);
            aes.Decrypt(nonce, chiffre, tag, clair, Entropie);
            return clair;
        }
    }
}
