using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalvoNo.Officine.Agent.Services;

public class AgentKeyStore
{
    /// <summary>
    /// Fixed entropy; changing it makes every existing key file unreadable, forcing re-enrolment.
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

    /// <summary>
    /// Returns null both when the file is absent and when it cannot be decrypted, so callers treat
    /// both as "not enrolled".
    /// </summary>
    public string? Lire()
    {
        if (!ClePresente)
            return null;
        try
        {
            byte[] cache = File.ReadAllBytes(options.CheminCle);
            // LocalMachine scope: any account on this machine can unprotect it, but not another
            // machine.
            byte[] texte = ProtectedData.Unprotect(cache, Entropie, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(texte);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AgentKey illisible ({Chemin}) — ré-enrôlement nécessaire.", options.CheminCle);
            return null;
        }
    }

    public void Ecrire(string agentKey)
    {
        // Creates the folder first, since WriteAllBytes fails if it is missing; an existing file
        // is overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(options.CheminCle)!);
        byte[] clair = Encoding.UTF8.GetBytes(agentKey);
        byte[] cache = ProtectedData.Protect(clair, Entropie, DataProtectionScope.LocalMachine);
        File.WriteAllBytes(options.CheminCle, cache);
        _logger.LogInformation("AgentKey enregistrée ({Chemin}).", options.CheminCle);
    }
}
