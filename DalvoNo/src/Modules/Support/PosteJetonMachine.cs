using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using DalvoNo.AI.Services;
using DalvoNo.Infrastructure.Database.HorsSite;

namespace DalvoNo.Modules.Support;

/// <summary>
/// Jeton portail (URL + jeton du compte portail) partagé entre modules : un seul endroit qui sait où le lire,
/// et comment le renouveler à partir de <c>license.xml</c>.
/// </summary>
public static class PosteJetonPortail
{
    /// <summary>Point d'émission du jeton machine.</summary>
    public const string TokenPath = "/api/postes/v1/token";
    /// <summary>
    /// Names under which renewal stores the scoped token and its URL. LireSignalements reads the
    /// same names.
    /// </summary>
    public const string JetonSignalementsSecret = "PosteJetonSignalements";
    public const string JetonSignalementsUrlSecret = "PosteJetonSignalementsUrl";
    public const string DefaultPortalUrl = "https://portail.example";

    /// <summary>
    /// Lit <c>license.xml</c> posé à côté de l'exécutable, puis dans le dossier parent.
    /// <c>null</c> si absent : le poste n'est pas rattaché.
    /// </summary>
    public static string? LireLicenceXml()
    {
        var exeDir = AppContext.BaseDirectory;
        // TrimEnd is needed because the base directory ends with a separator, and GetParent would
        // otherwise return that same folder. At a root with no parent, the executable folder is
        // tried twice.
        foreach (var candidat in new[] { Path.Combine(exeDir, "license.xml"),          // poste installé
                                          Path.Combine(Directory.GetParent(exeDir.TrimEnd(Path.DirectorySeparatorChar))?.FullName ?? exeDir, "license.xml") })   // dossier parent
            try { if (File.Exists(candidat)) return File.ReadAllText(candidat); }
            catch { }
        return null;
    }

    /// <summary>
    /// Renouvelle le jeton de signalement de cette licence auprès du portail, possession prouvée par le
    /// <c>license.xml</c> du poste. Ne lève pas : l'échec donne l'URL d'origine et <c>null</c>.
    /// </summary>
    /// <returns>Adresse et jeton frais — le portail peut aussi renvoyer une autre adresse que demandée.</returns>
    public static Task<(string? BaseUrl, string? Token)> RenouvelerJetonSignalementsAsync(
        SecureConfigService config, HttpClient http, string? baseUrl, Action<string> log)
        => RenouvelerJetonSignalementsAsync(config, http, baseUrl, log, LireLicenceXml());

    /// <summary>
    /// Variante testable : le contenu de <c>license.xml</c> est passé en entrée ; tout échec rend l'URL d'origine
    /// et <c>null</c>, jamais d'exception.
    /// </summary>
    internal static async Task<(string? BaseUrl, string? Token)> RenouvelerJetonSignalementsAsync(
        SecureConfigService config, HttpClient http, string? baseUrl, Action<string> log, string? licenseXml)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(licenseXml))   // poste jamais rattaché
            {
                log("license.xml introuvable — impossible de récupérer un jeton de signalement.");
                return (baseUrl, null);
            }
            // The body is {"licenseXml": "..."}. The property name comes from the anonymous
            // member, which default options keep as written.
            var body = JsonSerializer.Serialize(new { licenseXml });
            using var request = new HttpRequestMessage(HttpMethod.Post,
                baseUrl!.TrimEnd('/') + TokenPath);
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");

            using var response = await http.SendAsync(request).ConfigureAwait(false);
            log($"  jeton de signalement via licence : HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
            // A refused status gives back the requested URL and no token. No secret is written.
            if (!response.IsSuccessStatusCode)
                return (baseUrl, null);

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            var root = doc.RootElement;
            var token = root.TryGetProperty("token", out var tokenElement) ? tokenElement.GetString() : null;
            // proxyUrl is optional. When it is absent or blank, the requested base URL is used
            // instead.
            var fresh = root.TryGetProperty("proxyUrl", out var proxyElement) ? proxyElement.GetString() : null;
            if (string.IsNullOrWhiteSpace(token))
                return (baseUrl, null);
            if (string.IsNullOrWhiteSpace(fresh)) fresh = baseUrl;

            // Persistance : les prochains signalements du poste ne refont pas l'aller-retour.
            // Secret scopé dédié : le jeton complet n'est pas écrasé.
            try
            {
                // A storing failure is only logged. The fresh pair is still returned for the
                // current deposit.
                config.StoreSecret(JetonSignalementsSecret, token);
                config.StoreSecret(JetonSignalementsUrlSecret, fresh);
            }
            catch (Exception ex) { log("  (jeton récupéré mais non persisté : " + ex.Message + ")"); }
            return (fresh, token);
        }
        catch (Exception ex)
        {
            // Covers network errors, unparsable JSON and a null base URL, so callers never see an
            // exception.
            log("  échec récupération du jeton de signalement : " + ex.Message);
            return (baseUrl, null);
        }
    }

    /// <summary>
    /// Jeton complet et URL du portail ; l'adresse publique du portail sert de défaut, le jeton est <c>null</c>
    /// si le poste n'en a pas.
    /// </summary>
    public static (string BaseUrl, string? Token) Lire(SecureConfigService config)
    {
        // The URL is never null here, because the public default covers a missing secret. Only the
        // token can be null.
        string baseUrl = LireSecret(config, "GeminiProxyUrl") ?? DefaultPortalUrl;
        string? token = LireSecret(config, "GeminiProxyToken");
        return (baseUrl, token);
    }

    /// <summary>
    /// Jeton optionnel de transport dédié aux signalements, avec son URL (à défaut celle du portail).
    /// </summary>
    public static (string BaseUrl, string? Token) LireSignalements(SecureConfigService config)
    {
        // URL fallback order is scoped URL, then portal URL, then public default. The token has no
        // fallback, so null means no scoped token is stored.
        var baseUrl = LireSecret(config, JetonSignalementsUrlSecret)
                      ?? LireSecret(config, "GeminiProxyUrl")
                      ?? DefaultPortalUrl;
        return (baseUrl, LireSecret(config, JetonSignalementsSecret));
    }

    public static string? LireSecret(SecureConfigService config, string name)
    {
        // Any error while reading a secret is treated as an absent secret.
        try { return config.GetSecret(name); } catch { return null; }
    }
}

/// <summary>
/// Jeton du poste, conservé sur sa machine.
///
/// Le fichier vit sous <c>ProgramData</c>, chiffré pour l'utilisateur courant, et le dossier est protégé par
/// <see cref="DossierProtege.Securiser"/> à chaque écriture.
/// </summary>
public static class PosteJetonMachine
{
    /// <summary>
    /// Not readonly so that PourTests can redirect it. Every change and every read of the file path
    /// happen under Verrou.
    /// </summary>
    private static string _dossier = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalvoNo", "secure");
    private static string Fichier => Path.Combine(_dossier, "poste-jeton.dat");

    // Sérialise les lectures et écritures du fichier d'un thread à l'autre.
    private static readonly object Verrou = new();

    /// <summary>
    /// Entropie mêlée à la protection <see cref="DataProtectionScope.CurrentUser"/>.
    /// </summary>
    private static readonly byte[] Entropie = Encoding.UTF8.GetBytes("DalvoNo.PosteJeton.v1.{9E4D-4A17-B2C6}");

    /// <summary>
    /// Contenu du fichier : l'URL et le jeton sont lus et écrits ensemble, pour qu'un jeton ne soit jamais
    /// associé à une autre adresse que la sienne.
    /// </summary>
    private sealed class Contenu
    {
        public string? BaseUrl { get; set; }
        public string? Token { get; set; }
    }

    /// <summary>Le couple du poste : <c>(URL, jeton)</c>. Les deux vides si le poste n'en a pas.</summary>
    public static (string? BaseUrl, string? Token) Lire()
    {
        lock (Verrou)
        {
            try
            {
                // A missing file is the normal case for a station without a token, not an error.
                if (!File.Exists(Fichier)) return (null, null);
                var protege = File.ReadAllBytes(Fichier);
                // CurrentUser scope with the same entropy as Publier. A file written under another
                // account fails here and ends in the catch as (null, null).
                var clair = ProtectedData.Unprotect(protege, Entropie, DataProtectionScope.CurrentUser);
                try
                {
                    var c = JsonSerializer.Deserialize<Contenu>(clair);
                    return (c?.BaseUrl, c?.Token);
                }
                finally { CryptographicOperations.ZeroMemory(clair); }
            }
            catch { return (null, null); }   // ce fichier est optionnel et jamais bloquant
        }
    }

    /// <summary>Enregistre le couple <c>(URL, jeton)</c> du poste ; vrai quand le fichier porte ce couple.</summary>
    public static bool Publier(string? baseUrl, string? token)
    {
        // A half pair is never written. A blank URL or blank token returns false and leaves any
        // existing file unchanged.
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(token)) return false;

        // Aucun accès disque quand la valeur est déjà la bonne : l'appelant peut publier à chaque lecture de
        // configuration sans doubler les écritures.
        var (urlCourante, valeurCourante) = Lire();
        if (urlCourante == baseUrl && valeurCourante == token) return true;

        lock (Verrou)
        {
            byte[]? clair = null;
            try
            {
                // Retenté à chaque écriture plutôt qu'à l'initialisation : la machine qui n'a pas pu poser la protection
                // du dossier au premier lancement l'aura au suivant, sans redémarrage de l'application.
                try { DossierProtege.Securiser(_dossier); } catch { /* protection impossible : le jeton est écrit sans ACL explicite */ }

                // Écriture atomique : un crash en plein fichier ne laisse pas de jeton illisible.
                clair = JsonSerializer.SerializeToUtf8Bytes(new Contenu { BaseUrl = baseUrl, Token = token });
                var protege = ProtectedData.Protect(clair, Entropie, DataProtectionScope.CurrentUser);
                // The temporary file sits in the same folder as the target, so the move replaces
                // the old file in a single rename.
                var tmp = Fichier + ".tmp";
                File.WriteAllBytes(tmp, protege);
                File.Move(tmp, Fichier, overwrite: true);
                return true;
            }
            catch { return false; }
            finally { if (clair is not null) CryptographicOperations.ZeroMemory(clair); }
        }
    }

    /// <summary>
    /// Recopie le jeton portail de la configuration sécurisée dans le fichier du poste. Appelé à chaque chargement
    /// de la configuration sécurisée.
    /// </summary>
    public static void Synchroniser(SecureConfigService? config)
    {
        try
        {
            if (config is null) return;
            // Sans URL enregistrée, l'adresse publique du portail sert de défaut.
            var url = PosteJetonPortail.LireSecret(config, "GeminiProxyUrl");
            var token = PosteJetonPortail.LireSecret(config, "GeminiProxyToken");
            // Without a token nothing is written, and an existing station file is left as it is.
            if (!string.IsNullOrWhiteSpace(token))
                Publier(string.IsNullOrWhiteSpace(url) ? PosteJetonPortail.DefaultPortalUrl : url, token);
        }
        catch { /* relais best-effort : ne doit jamais casser le chargement de la configuration */ }
    }

    // ----- Tests -------------------------------------------------------------

    /// <summary>Réservé aux tests (module de test, jamais le code de production).</summary>
    internal static void PourTests(string dossier)
    {
        // Taken under the lock so that a folder switch never lands in the middle of a read or a
        // write.
        lock (Verrou) { _dossier = dossier; }
    }
}
