/*
 * Pairs local devices by issuing a random bearer token and later checks presented tokens, keeping
 * only the SHA-256 hex hash of each token. The hash-keyed dictionary is loaded from a JSON file
 * under CommonApplicationData in the constructor and rewritten whole on each pairing. After
 * construction, every read and write goes through one lock.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DalvoNo.Officine.Agent.Services;

public record AppareilLocal(string Nom, string JetonHash, DateTime AppaireLeUtc, DateTime? DernierAccesUtc);

public class AppareilsLocaux
{
    private readonly string chemin;

    private readonly object verrou = new();

    private Dictionary<string, AppareilLocal> parHash = new(StringComparer.Ordinal);

    public AppareilsLocaux()
    {
        chemin = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "DalvoNo", "appareils-locaux.json");
        Charger();
    }

    private void Charger()
    {
        try
        {
            if (!File.Exists(chemin)) return;
            // A malformed file, or duplicate hashes in it, throws and falls to the catch, which
            // starts the registry empty.
            List<AppareilLocal>? liste = JsonSerializer.Deserialize<List<AppareilLocal>>(File.ReadAllText(chemin));
            if (liste is not null)
                parHash = liste.ToDictionary(a => a.JetonHash, StringComparer.Ordinal);
        }
        catch (Exception)
        {
            parHash = new Dictionary<string, AppareilLocal>(StringComparer.Ordinal);
        }
    }

    private void Sauver()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(chemin)!);
        File.WriteAllText(chemin, JsonSerializer.Serialize(parHash.Values.ToList(), new JsonSerializerOptions { WriteIndented = true }));
    }

    private static string Hacher(string jeton) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(jeton)));

    public string Appairer(string nomAppareil)
    {
        // 32 random bytes give 44 Base64 characters. Swapping + and / for - and _ and trimming '='
        // leaves a 43-character URL-safe token, which is returned once and kept only as its hash.
        string clair = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        string hash = Hacher(clair);
        lock (verrou)
        {
            parHash[hash] = new AppareilLocal(
                string.IsNullOrWhiteSpace(nomAppareil) ? "Téléphone" : nomAppareil.Trim(), hash, DateTime.UtcNow, null);
            Sauver();
        }
        return clair;
    }

    public bool EstAppaire(string jeton)
    {
        if (string.IsNullOrWhiteSpace(jeton)) return false;
        string hash = Hacher(jeton);
        lock (verrou)
        {
            if (!parHash.TryGetValue(hash, out AppareilLocal? a)) return false;
            // The record is replaced using with. The new access time stays in memory until the
            // next Sauver, which only Appairer calls.
            parHash[hash] = a with { DernierAccesUtc = DateTime.UtcNow };
            return true;
        }
    }

    public IReadOnlyList<AppareilLocal> Tous()
    {
        lock (verrou)
            return parHash.Values.ToList();
    }
}
