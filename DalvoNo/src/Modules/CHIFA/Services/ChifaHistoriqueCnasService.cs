using System.Net;
using System.IO;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA.Services;

/// <summary>
/// Consultation de l'<b>Historique des soins</b> d'un assuré <b>directement auprès de la
/// CNAS</b>, sans passer par le serveur centralisé.
///
/// <para>Deux canaux sont utilisés :</para>
/// <list type="number">
///   <item>REST <c>/historique/recuperer_hist/{ID_AS}/{RANG_AS}</c> : JWT Bearer obtenu sur
///   <c>/auth/login</c> ;</item>
///   <item>SOAP <c>GetData2(ID_AS, RANG_AS, CODE_PS, CLE)</c> sur <c>serv_hist/services/historique</c>,
///   employé quand aucune adresse REST n'est disponible.</item>
/// </list>
///
/// <para>Les adresses sont fournies au constructeur, avec repli sur les adresses CNAS par défaut.
/// Le <c>Code PS</c> et un éventuel jeton sont lus dans la base CHIFA à chaque appel.
/// Le jeton obtenu sur <c>/auth/login</c> reste <b>en mémoire</b>.</para>
///
/// <para>Timeout explicite de 15 s et ré-authentification automatique si le jeton est refusé en
/// cours de session. Les échecs renvoient un <see cref="HistoriqueCnasResult"/> lisible ; seule
/// l'annulation est propagée.</para>
/// </summary>
public sealed class ChifaHistoriqueCnasService
{
    /// <summary>Service REST de référence (adresse par défaut côté CNAS).</summary>
    public const string ApiUrlParDefaut = "https://elhanaa.cnas.dz/CNAS_REST_API";

    /// <summary>Service SOAP historique de référence (adresse par défaut côté CNAS).</summary>
    public const string SoapUrlParDefaut = "https://elhanaa.cnas.dz/serv_hist/services/historique";

    /// <summary>
    /// There is one client per process for all instances, so sockets are reused. The 15 s timeout
    /// applies to REST, SOAP and login calls alike.
    /// </summary>
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    private readonly Func<ChifaOfficineContext> _chifaContextFactory;
    private readonly Func<string?>? _urlApi;
    private readonly Func<string?>? _urlSoap;
    private readonly Func<CancellationToken, Task<ParametresCnas>> _lireParametres;

    private string? _jetonMemoire; // jamais en base
    private readonly SemaphoreSlim _verrouJeton = new(1, 1);

    public ChifaHistoriqueCnasService(
        Func<ChifaOfficineContext> chifaContextFactory,
        Func<string?>? urlApi = null,
        Func<string?>? urlSoap = null)
    {
        _chifaContextFactory = chifaContextFactory;
        _urlApi = urlApi;
        _urlSoap = urlSoap;
        _lireParametres = LireParametresDeLaBaseAsync;
    }

    /// <summary>Constructeur interne (tests) : injecte la lecture des paramètres.</summary>
    internal ChifaHistoriqueCnasService(
        Func<CancellationToken, Task<ParametresCnas>> lireParametres,
        Func<string?> urlApi,
        Func<string?>? urlSoap = null)
    {
        _lireParametres = lireParametres;
        _urlApi = urlApi;
        _urlSoap = urlSoap;
    }

    private string? BaseUrl()
    {
        var val = _urlApi?.Invoke();
        var url = !string.IsNullOrWhiteSpace(val) ? val : ApiUrlParDefaut;
        return string.IsNullOrWhiteSpace(url) ? null : url.Trim().TrimEnd('/');
    }

    private string? UrlSoap()
    {
        var val = _urlSoap?.Invoke();
        var url = !string.IsNullOrWhiteSpace(val) ? val : SoapUrlParDefaut;
        return string.IsNullOrWhiteSpace(url) ? null : url.Trim();
    }

    /// <summary>Vrai si un canal (REST ou SOAP) est utilisable.</summary>
    public bool EstConfigure => BaseUrl() is not null || UrlSoap() is not null;

    public async Task<HistoriqueCnasResult> GetHistoriqueAsync(string nss, string? rang, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(nss))
            return HistoriqueCnasResult.Fail("Numéro d'assuré manquant.");

        if (!EstConfigure)
            return HistoriqueCnasResult.Fail("Adresse du service « Historique de Consommations » CNAS non configurée.");

        // The rang is left-padded to two digits, so "1" becomes "01" and an absent rang becomes
        // "00". Values longer than two characters are kept as they are.
        var rangNorme = string.IsNullOrWhiteSpace(rang) ? "00" : rang.Trim().PadLeft(2, '0');

        // Parameters are read on every call, so a code PS changed in the database is picked up
        // without recreating the service.
        var (codePs, jetonBase, erreurBase) = await _lireParametres(ct);
        if (codePs is null)
            return HistoriqueCnasResult.Fail(erreurBase!);

        var baseUrl = BaseUrl();
        // BaseUrl falls back to a non-empty default, so this branch is reached only if that
        // default is blank.
        if (baseUrl is null)
            // Aucune adresse REST : seul le canal SOAP dirige l'interrogation.
            return await GetHistoriqueSoapAsync(UrlSoap()!, nss.Trim(), rangNorme, codePs, ct);

        var url = $"{baseUrl}/historique/recuperer_hist/{Uri.EscapeDataString(nss.Trim())}/{Uri.EscapeDataString(rangNorme)}";

        // A database token is used only while its exp is more than one minute away or cannot be
        // read. Otherwise the memory token is tried, and a login is attempted only when both are
        // blank.
        var jeton = Utilisable(jetonBase) ? jetonBase : _jetonMemoire;
        if (string.IsNullOrWhiteSpace(jeton))
        {
            (jeton, var erreur) = await ObtenirJetonAsync(baseUrl, codePs!, ct);
            if (string.IsNullOrWhiteSpace(jeton))
                return HistoriqueCnasResult.Fail("Authentification au service CNAS impossible — " + erreur);
        }

        var (corps, statut) = await AppelerAsync(url, jeton, ct);

        // Jeton périmé côté CNAS malgré un exp local non échu : une seule ré-authentification.
        if (statut is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            _jetonMemoire = null;
            var (nouveau, erreur) = await ObtenirJetonAsync(baseUrl, codePs!, ct);
            if (string.IsNullOrWhiteSpace(nouveau))
                return HistoriqueCnasResult.Fail("Authentification au service CNAS refusée — " + erreur);
            (corps, statut) = await AppelerAsync(url, nouveau, ct);
        }

        // A status of 0 is the sentinel that AppelerAsync returns for a transport failure or
        // timeout, which is different from any HTTP status.
        if (statut != HttpStatusCode.OK)
            return HistoriqueCnasResult.Fail(statut == 0 ? "Service CNAS injoignable." : $"CNAS a répondu {(int)statut}.");

        return Decoder(corps);
    }

    // ════════════ Décodage (pur — testable sans réseau) ════════════

    internal static HistoriqueCnasResult Decoder(string? corps)
    {
        var brut = corps?.Trim();
        // An empty or whitespace body counts as an empty history, not as an error.
        if (string.IsNullOrEmpty(brut))
            return HistoriqueCnasResult.Ok([]);
        try
        {
            var lignes = JsonConvert.DeserializeObject<List<LigneHistoriqueCnas>>(brut);
            // The JSON literal "null" deserializes to null and is reported as unreadable. Null
            // entries inside the array are dropped.
            return lignes is null
                ? HistoriqueCnasResult.Fail("Réponse du service CNAS illisible.")
                : HistoriqueCnasResult.Ok(lignes.Where(l => l is not null).ToList());
        }
        catch
        {
            return HistoriqueCnasResult.Fail("Réponse du service CNAS illisible.");
        }
    }

    private async Task<HistoriqueCnasResult> GetHistoriqueSoapAsync(string url, string nss, string rang, string codePs, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(url))
            return HistoriqueCnasResult.Fail("Adresse du service « Historique de Consommations » CNAS non configurée.");

        try
        {
            var enveloppe = EnveloppeGetData2(nss, rang, codePs, CalculCleSoap(codePs, nss, rang));
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(enveloppe, Encoding.UTF8, "text/xml"),
            };
            // SOAP 1.1 requires the quoted action value.
            req.Headers.TryAddWithoutValidation("SOAPAction", "\"urn:GetData2\"");
            using var resp = await _http.SendAsync(req, ct);
            var corps = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                return HistoriqueCnasResult.Fail($"CNAS a répondu {(int)resp.StatusCode}.");

            var retour = ExtraireRetourSoap(corps);
            if (retour is null)
                return HistoriqueCnasResult.Fail("Réponse du service CNAS illisible.");

            return DecoderPayloadSoap(retour);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return HistoriqueCnasResult.Fail("Service CNAS injoignable.");
        }
    }

    /// <summary>Enveloppe SOAP 1.1 <c>GetData2</c>.</summary>
    internal static string EnveloppeGetData2(string nss, string rang, string codePs, string cle)
        => "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
         + "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">"
         + "<soap:Body><GetData2 xmlns=\"http://historique\">"
         + $"<ID_AS>{Xml(nss)}</ID_AS>"
         + $"<RANG_AS>{Xml(rang)}</RANG_AS>"
         + $"<CODE_PS>{Xml(codePs)}</CODE_PS>"
         + $"<CLE>{Xml(cle)}</CLE>"
         + "</GetData2></soap:Body></soap:Envelope>";

    private static string Xml(string v) => SecurityElement.Escape(v ?? string.Empty);

    /// <summary>Extrait le contenu de l'élément <c>return</c> (CDATA inclus) du corps de réponse SOAP.</summary>
    internal static string? ExtraireRetourSoap(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return null;
        try
        {
            // DTDs are prohibited and no resolver is set, so the response cannot pull in external
            // entities.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using var reader = XmlReader.Create(new StringReader(xml), settings);
            var doc = XDocument.Load(reader);
            // The first "return" element is matched by local name, whatever its namespace prefix.
            // Value concatenates its text, including CDATA content.
            return doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "return")?.Value;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Décode le contenu non JSON renvoyé par le SOAP : '101' = liste vide, autre code numérique =
    /// refus ; sinon des lignes séparées par <c>;</c> de champs <c>ID,Qte,Duree,DateSoin,SP,DateFact</c>.
    /// </summary>
    internal static HistoriqueCnasResult DecoderPayloadSoap(string? payload)
    {
        var brut = payload?.Trim();
        if (string.IsNullOrEmpty(brut))
            return HistoriqueCnasResult.Ok([]);
        // A purely numeric payload is a status code rather than data. Only 101 means an empty
        // history, and any other number is reported as a refusal.
        if (int.TryParse(brut, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var code))
        {
            return code == 101
                ? HistoriqueCnasResult.Ok([])
                : HistoriqueCnasResult.Fail($"Le service CNAS a refusé la demande (code {code}).");
        }

        var lignes = new List<LigneHistoriqueCnas>();
        foreach (var bloc in brut.Split(';'))
        {
            var champs = bloc.Split(',');
            // Blocks with fewer than six fields or an empty first field are skipped silently.
            // Extra fields beyond the sixth are ignored, and an empty trailing block after a final
            // ';' is dropped.
            if (champs.Length >= 6 && !string.IsNullOrWhiteSpace(champs[0]))
            {
                lignes.Add(new LigneHistoriqueCnas
                {
                    NumEnr = champs[0].Trim(),
                    Qte = champs[1].Trim(),
                    Duree = champs[2].Trim(),
                    DateSoin = champs[3].Trim(),
                    Sp = champs[4].Trim(),
                    DateFact = champs[5].Trim(),
                });
            }
        }
        return HistoriqueCnasResult.Ok(lignes);
    }

    /// <summary>Clé SOAP : MD5(|IDENT_ASS − (CODE_PS suivi de RANG_AS)|) — « 0123456789 » si non numérique.</summary>
    internal static string CalculCleSoap(string codePs, string nss, string rang)
    {
        var valeur = "0123456789"; // repli quand un opérande n'est pas numérique
        try
        {
            // IDENT_ASS minus the number formed by code PS followed by rang. For example, nss
            // "150" with code PS "12" and rang "01" gives |150 − 1201| = 1051. Any non-numeric or
            // overflowing operand keeps the fallback string.
            valeur = Math.Abs(Convert.ToInt64(nss) - Convert.ToInt64(codePs + rang)).ToString();
        }
        catch
        {
            // Conversion non numérique → repli sur la valeur ci-dessus.
        }

        return Md5Hex(valeur);
    }

    // ════════════ HTTP ════════════

    private async Task<(string? corps, HttpStatusCode statut)> AppelerAsync(string url, string? jeton, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // The header is added without validation, so a token containing characters that are
            // not valid in a header is still sent.
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + jeton);
            req.Headers.TryAddWithoutValidation("Accept", "application/json");
            using var resp = await _http.SendAsync(req, ct);
            return (await resp.Content.ReadAsStringAsync(ct), resp.StatusCode);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return (null, 0);
        }
    }

    // ════════════ Paramètres (base CHIFA) ════════════

    /// <summary>Paramètres lus en base à l'appel : code PS obligatoire, jeton optionnel.</summary>
    internal readonly record struct ParametresCnas(string? CodePs, string? Jeton, string? Erreur);

    private async Task<ParametresCnas> LireParametresDeLaBaseAsync(CancellationToken ct)
    {
        try
        {
            await using var chifa = _chifaContextFactory();
            var p = await chifa.Parametres.AsNoTracking()
                .Select(x => new { x.CodePs, x.AccessToken })
                .FirstOrDefaultAsync(ct);

            var codePs = p?.CodePs?.Trim();
            // A code PS shorter than eight characters is rejected here, before any key is computed
            // from it.
            if (string.IsNullOrEmpty(codePs) || codePs.Length < 8)
                return new ParametresCnas(null, null, "Code PS introuvable dans les paramètres CHIFA.");

            return new ParametresCnas(codePs, p!.AccessToken?.Trim(), null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return new ParametresCnas(null, null, "Base CHIFA injoignable : " + Court(ex.Message));
        }
    }

    // ════════════ Authentification ════════════

    /// <summary>
    /// Jeton en mémoire s'il existe, sinon <c>POST /auth/login</c> avec le code PS.
    /// Le jeton obtenu reste en mémoire, jamais en base. La sérialisation évite les
    /// connexions parallèles.
    /// </summary>
    private async Task<(string? jeton, string? erreur)> ObtenirJetonAsync(string baseUrl, string codePs, CancellationToken ct)
    {
        await _verrouJeton.WaitAsync(ct);
        try
        {
            // This is checked again inside the lock, so callers that queued while another caller
            // was logging in reuse that caller's token instead of each posting to /auth/login.
            if (!string.IsNullOrWhiteSpace(_jetonMemoire))
                return (_jetonMemoire, null);

            var cle = CalculCle2(codePs);
            if (cle is null)
                return (null, "code PS non numérique.");

            var corps = JsonConvert.SerializeObject(new { ps = codePs, HP_CLE = cle });
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/auth/login")
            {
                Content = new StringContent(corps, Encoding.UTF8, "application/json"),
            };
            req.Headers.TryAddWithoutValidation("Accept", "application/json");

            using var resp = await _http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                // 404 : l'adresse configurée ne porte pas le service d'authentification.
                var detail = (int)resp.StatusCode == 404
                    ? $"service d'authentification introuvable (404) à l'adresse {baseUrl}."
                    : $"la CNAS a répondu {(int)resp.StatusCode}.";
                return (null, detail);
            }

            var contenu = (await resp.Content.ReadAsStringAsync(ct))?.Trim();
            if (string.IsNullOrEmpty(contenu))
                return (null, "réponse d'authentification vide.");
            string? jeton;
            try
            {
                var jwt = JsonConvert.DeserializeObject<JetonApiCnas>(contenu);
                jeton = jwt?.AccessToken?.Trim();
            }
            catch
            {
                return (null, "réponse d'authentification illisible.");
            }

            if (string.IsNullOrEmpty(jeton))
                return (null, "réponse d'authentification sans jeton.");

            _jetonMemoire = jeton;
            return (jeton, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return (null, "service injoignable : " + Court(ex.Message));
        }
        finally
        {
            // The release runs in finally, so early returns and exceptions do not leave the
            // semaphore held. If WaitAsync throws on cancellation, the try is never entered and
            // nothing is released.
            _verrouJeton.Release();
        }
    }

    /// <summary>Le jeton est exploitable s'il n'a pas expiré (avec une minute de marge) ou s'il n'a pas d'échéance lisible.</summary>
    internal static bool Utilisable(string? jwt)
    {
        if (string.IsNullOrWhiteSpace(jwt)) return false;
        var exp = EcheanceJwt(jwt);
        // A token with no readable expiry is treated as usable. Its rejection is then handled by
        // the 401/403 retry in GetHistoriqueAsync.
        return exp is null || exp > DateTimeOffset.UtcNow.AddMinutes(1);
    }

    /// <summary>Lit le claim <c>exp</c> (epoch secondes) du payload d'un JWT, sans le valider.</summary>
    internal static DateTimeOffset? EcheanceJwt(string jwt)
    {
        try
        {
            var parts = jwt.Split('.');
            if (parts.Length < 2) return null;
            var b64 = parts[1].Replace('-', '+').Replace('_', '/');
            // Base64url drops its padding, so it is restored to a multiple of four before
            // decoding. A 10-character segment gets 2 '=' to reach 12, and a length already
            // divisible by four gets none.
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(b64));
            var obj = JsonConvert.DeserializeObject<Dictionary<string, object?>>(json);
            if (obj is null || !obj.TryGetValue("exp", out var v) || v is null) return null;
            // exp may be deserialized as a long or as a string, so it is parsed from its text. A
            // non-integer value is treated as having no expiry.
            return long.TryParse(v.ToString(), out var secs) ? DateTimeOffset.FromUnixTimeSeconds(secs) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Clé d'authentification : <c>MD5(|95135745620 − PS − AAAAMMJJ|)</c>. Échec → null.
    /// Le paramètre <paramref name="jour"/> (couture de tests) fige la date utilisée.
    /// </summary>
    internal static string? CalculCle2(string codePs, DateTime? jour = null)
    {
        if (string.IsNullOrWhiteSpace(codePs))
            return null;
        try
        {
            var d = (jour ?? DateTime.Now).Date;
            // The date is built as a digit string in the form yyyyMMdd with the month and day
            // padded to two digits, so the third of a month becomes "03".
            var dateCle = d.Year.ToString() + d.Month.ToString().PadLeft(2, '0') + d.Day.ToString().PadLeft(2, '0');
            // The key depends on the calendar day of the local clock, so a key computed just
            // before midnight no longer matches after it. A non-numeric or overflowing code PS
            // throws and yields null.
            var valeur = Math.Abs(95135745620L - Convert.ToInt64(codePs) - Convert.ToInt64(dateCle));
            return Md5Hex(valeur.ToString());
        }
        catch
        {
            return null;
        }
    }

    private static string Md5Hex(string valeur)
    {
        // The output is uppercase hex, always 32 characters for MD5's 16 bytes.
        var octets = MD5.HashData(Encoding.ASCII.GetBytes(valeur));
        var sb = new StringBuilder(octets.Length * 2);
        foreach (var o in octets) sb.Append(o.ToString("X2"));
        return sb.ToString();
    }

    /// <summary>
    /// The message is cut to 140 characters plus "…", so a 200-character message becomes 141
    /// characters.
    /// </summary>
    private static string? Court(string? s) => string.IsNullOrEmpty(s) ? s :
        (s.Length > 140 ? s[..140] + "…" : s);
}
