// Stand-in for the DalvoNo portal (see Program.cs): what the real portal keeps in its database,
// held here in memory for the life of the process — one pharmacist account, the agents enrolled
// with it, the tokens issued, and the large replies the agents upload out of band.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace Portal;

/// <summary>Who a bearer token was issued to.</summary>
public enum TypeJeton { Utilisateur, Agent }

public sealed record Jeton(TypeJeton Type, string Sujet, DateTime ExpireLeUtc);

/// <summary>An enrolled agent: its machine, the hash of its key and its officine.</summary>
public sealed record AgentEnrole(string MachineId, string NomPc, byte[] HashCle, Guid PharmacieId, string NomOfficine);

public sealed class PortalEtat
{
    public const int DureeJetonSecondes = 3600;

    private readonly ConcurrentDictionary<string, Jeton> jetons = new();
    private readonly ConcurrentDictionary<string, AgentEnrole> agents = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<Guid, string> reponsesHorsBande = new();

    public PortalEtat(string email, string motDePasse, string nomOfficine)
    {
        Email = email;
        MotDePasse = motDePasse;
        NomOfficine = nomOfficine;
    }

    public string Email { get; }
    private string MotDePasse { get; }
    public string NomOfficine { get; }
    /// <summary>The one pharmacy of the stand-in's account, new at each start.</summary>
    public Guid PharmacieId { get; } = Guid.NewGuid();

    public bool VerifierIdentifiants(string? email, string? motDePasse) =>
        string.Equals(email?.Trim(), Email, StringComparison.OrdinalIgnoreCase)
        && motDePasse is not null
        && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(motDePasse), Encoding.UTF8.GetBytes(MotDePasse));

    public string EmettreJeton(TypeJeton type, string sujet)
    {
        var valeur = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        jetons[valeur] = new Jeton(type, sujet, DateTime.UtcNow.AddSeconds(DureeJetonSecondes));
        return valeur;
    }

    /// <summary>The token's record when it exists, is of the type asked and has not expired.</summary>
    public Jeton? VerifierJeton(string? valeur, TypeJeton type)
    {
        if (string.IsNullOrEmpty(valeur) || !jetons.TryGetValue(valeur, out var jeton)) return null;
        if (jeton.ExpireLeUtc <= DateTime.UtcNow)
        {
            jetons.TryRemove(valeur, out _);
            return null;
        }
        return jeton.Type == type ? jeton : null;
    }

    /// <summary>Enrols (or re-enrols) a machine: a new key, which replaces and so revokes the old one.</summary>
    public string Enroler(string machineId, string nomPc)
    {
        var cle = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        agents[machineId] = new AgentEnrole(machineId, nomPc, SHA256.HashData(Encoding.UTF8.GetBytes(cle)), PharmacieId, NomOfficine);
        return cle;
    }

    public AgentEnrole? Authentifier(string? machineId, string? cle)
    {
        if (string.IsNullOrEmpty(machineId) || string.IsNullOrEmpty(cle) || !agents.TryGetValue(machineId, out var agent))
            return null;
        return CryptographicOperations.FixedTimeEquals(SHA256.HashData(Encoding.UTF8.GetBytes(cle)), agent.HashCle) ? agent : null;
    }

    public AgentEnrole? Agent(string machineId) => agents.TryGetValue(machineId, out var a) ? a : null;

    public void DeposerReponse(Guid correlationId, string payload) => reponsesHorsBande[correlationId] = payload;

    public string? RetirerReponse(Guid correlationId) =>
        reponsesHorsBande.TryRemove(correlationId, out var payload) ? payload : null;
}
