/*
 * Queries a CNAS web service over HTTPS for the status and the payment journal of a bordereau.
 * Both public calls first resolve a CodePS, from the CHIFA database parameters and then the local
 * fallback. They derive a daily numeric key from its first eight characters with CalculCle and
 * send "CodePS:key" as the Authorization header on one shared HttpClient. GetEtatAsync turns every
 * failure into a Fail result and parses a semicolon-separated reply. GetJournalPaiementAsync
 * returns null on any failure and deserialises a JSON reply.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA.Services;

/// <summary>
/// Récupère l'état CNAS d'un bordereau depuis le WS CNAS « identification » :
/// appel REST GET avec jeton d'identification (CodePS + clé calculée sur la date du jour).
/// Le Code PS vient des paramètres de la base CHIFA (lecture seule), avec repli sur le réglage local.
/// </summary>
public sealed class ChifaBordereauSuiviService
{
    /// <summary>
    /// Called on every resolution; each context it returns is disposed after its single query.
    /// </summary>
    private readonly Func<ChifaOfficineContext> _chifaContextFactory;
    /// <summary>
    /// Neither callback is ever null after construction: the defaults return null or do nothing.
    /// </summary>
    private readonly Func<string?> _codePsRepli;
    private readonly Action<string>? _codePsLu;
    private const string DefaultWsUrl = "https://41.111.149.250/IDENTIFICATION_CNAS/webresources/ident_ws";

    // Certificat auto-signé sur IP nue : accepté pour l'IP du service exclusivement.
    private static readonly HttpClient _http = CreateClient();

    /// <summary>
    /// Labels for the date fields of the status reply, assigned by position among the collected
    /// values.
    /// </summary>
    private static readonly string[] DateLabels = { "Bordereau", "Réception", "Traitement", "Paiement" };

    public ChifaBordereauSuiviService(Func<ChifaOfficineContext> chifaContextFactory,
        Func<string?>? codePsRepli = null, Action<string>? codePsLu = null)
    {
        _chifaContextFactory = chifaContextFactory;
        _codePsRepli = codePsRepli ?? (() => null);
        _codePsLu = codePsLu ?? (_ => { });
    }

    /// <summary>CodePS utilisé pour le jeton : CODE_PS des paramètres CHIFA, repli
    /// sur le réglage local. Lecture seule, aucun impact écriture/sync.
    /// codePs:null + error rempli → aide opérateur ; codePs rempli + error null → appeler le WS.
    /// Seule l'exception d'annulation remonte (les pannes DB sont absorbées, repli silencieux).</summary>
    private async Task<(string? codePs, string? erreur)> ResoudreCodePsAsync(CancellationToken ct)
    {
        string? erreurDb = null;
        try
        {
            using var ctx = _chifaContextFactory();
            string? codePsDb = await ctx.Parametres.AsNoTracking()
                .Select(p => p.CodePs).FirstOrDefaultAsync(ct);
            // A code shorter than eight characters is rejected because CalculCle always takes
            // exactly the first eight.
            if (!string.IsNullOrWhiteSpace(codePsDb) && codePsDb.Length >= 8)
            {
                // Only a value read from the database is reported through this callback, never the
                // fallback value.
                _codePsLu?.Invoke(codePsDb);
                return (codePsDb, null);
            }
            erreurDb = "Code PS introuvable dans les paramètres CHIFA.";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // annulation nominale (changement de sélection) : pas d'aide opérateur
        }
        catch (Exception ex)
        {
            erreurDb = "Base CHIFA injoignable : " + Court(ex.Message);
        }

        // The fallback is consulted both when the database has no usable code and when it failed.
        // The database error text is returned only if the fallback is unusable too.
        string? codePsRepli = _codePsRepli();
        return !string.IsNullOrWhiteSpace(codePsRepli) && codePsRepli.Length >= 8
            ? (codePsRepli, null)
            : (null, erreurDb);
    }

    public async Task<BordereauSuiviResult> GetEtatAsync(string numBord, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(numBord))
            return BordereauSuiviResult.Fail("Numéro de bordereau manquant.");

        var (codePs, erreurCodePs) = await ResoudreCodePsAsync(ct);
        if (codePs == null)
            return BordereauSuiviResult.Fail(erreurCodePs!);

        try
        {
            // The key uses only the first eight characters, while the full code goes into the URL
            // and the header.
            int cle = CalculCle(codePs[..8]);
            if (cle < 0) return BordereauSuiviResult.Fail("Jeton d'identification invalide (Code PS non numérique).");

            // Both path segments are URL-escaped, and the bordereau number is trimmed first.
            string url = $"{DefaultWsUrl.TrimEnd('/')}/etatBordPS/{Uri.EscapeDataString(codePs)}/{Uri.EscapeDataString(numBord.Trim())}";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.TryAddWithoutValidation("Authorization", $"{codePs}:{cle}");
            req.Headers.TryAddWithoutValidation("Accept", "*/*");

            using var resp = await _http.SendAsync(req, ct);
            string body = (await resp.Content.ReadAsStringAsync(ct))?.Trim() ?? string.Empty;

            // The body is read before the status check but used only on success; a failure reports
            // just the numeric status.
            if (!resp.IsSuccessStatusCode)
                return BordereauSuiviResult.Fail($"CNAS a répondu {(int)resp.StatusCode}.");

            return ParseEtatBord(body);
        }
        catch (Exception ex)
        {
            return BordereauSuiviResult.Fail("Service CNAS injoignable : " + Court(ex.Message));
        }
    }

    /// <summary>Journal de paiement d'un bordereau (journal_Paiement) ; null en cas d'échec.</summary>
    public async Task<JournalPaiement?> GetJournalPaiementAsync(string numBord, string centrePs, CancellationToken ct = default)
    {
        // A missing argument, no code, an invalid key, a non-success status, an empty body or any
        // exception all yield null, so callers cannot tell these causes apart.
        if (string.IsNullOrWhiteSpace(numBord) || string.IsNullOrWhiteSpace(centrePs)) return null;
        var (codePs, _) = await ResoudreCodePsAsync(ct);
        if (codePs == null) return null;
        try
        {
            int cle = CalculCle(codePs[..8]);
            if (cle < 0) return null;
            string url = $"{DefaultWsUrl.TrimEnd('/')}/journal_Paiement/{Uri.EscapeDataString(codePs)}/{Uri.EscapeDataString(numBord.Trim())}/{Uri.EscapeDataString(centrePs.Trim())}";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.TryAddWithoutValidation("Authorization", $"{codePs}:{cle}");
            req.Headers.TryAddWithoutValidation("Accept", "application/json");
            using var resp = await _http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) return null;
            string body = (await resp.Content.ReadAsStringAsync(ct))?.Trim() ?? string.Empty;
            return string.IsNullOrWhiteSpace(body) ? null : JsonConvert.DeserializeObject<JournalPaiement>(body);
        }
        catch { return null; }
    }

    /// <summary>
    /// &lt;Date Bordereau&gt;;&lt;Date Réception&gt;;&lt;Date Traitement&gt;;&lt;Date Paiement&gt;;&lt;Montant&gt;
    /// Réponse séparée par ';' : les champs contenant '/' sont des dates, un champ numérique est le montant.
    /// Champs vides = null (positionnels parfois troués).
    /// </summary>
    private static BordereauSuiviResult ParseEtatBord(string body)
    {
        // An empty body still counts as success, with a fixed "no information" state.
        if (string.IsNullOrWhiteSpace(body))
            return BordereauSuiviResult.Ok("Aucune information", null, null);

        string[] toks = body.Split(';');
        decimal? montant = null;
        string? paiement = null;
        var valeurs = new List<string?>();
        // An empty token adds a null placeholder, a token containing '/' adds a date, and a
        // numeric token sets the amount, the last one winning; other tokens are dropped and shift
        // positions. For example "X/Y;;Z/W;;1500" gives the values [X/Y, null, Z/W, null] and an
        // amount of 1500.
        foreach (string raw in toks)
        {
            string t = raw?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(t)) { valeurs.Add(null); continue; }
            if (t.Contains('/')) { valeurs.Add(t); continue; }
            if (decimal.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal m))
                montant = m;
        }

        var etapes = new List<string>();
        for (int i = 0; i < valeurs.Count; i++)
        {
            string? v = valeurs[i];
            if (string.IsNullOrEmpty(v)) continue;
            // Past the four named labels, dates are labelled "Date n" by their 1-based position,
            // so the example above reads "Bordereau X/Y · Traitement Z/W · Montant 1500 DA" with
            // two decimals.
            string label = i < DateLabels.Length ? DateLabels[i] : $"Date {i + 1}";
            etapes.Add(label + " " + v);
            // The payment date is only ever the value in the fourth position, so an extra later
            // date is never taken for it.
            if (i < DateLabels.Length && DateLabels[i] == "Paiement") paiement = v;
        }
        if (montant != null)
            etapes.Add($"Montant {montant.Value:N2} DA");

        // If neither a date nor an amount was recognised, the raw body becomes the state text.
        string etat = etapes.Count > 0
            ? string.Join(" · ", etapes)
            : body.Trim();

        return BordereauSuiviResult.Ok(etat, montant, paiement);
    }

    /// <summary>Clé d'identification CNAS : calculée sur la date du jour et les 8 premiers chiffres du Code PS.
    /// Valeur absolue de la différence selon le reste modulo 3 de la date ddMMyyyy. -1 si le calcul échoue.</summary>
    internal static int CalculCle(string codePs8)
    {
        try
        {
            // The key is the absolute value of a difference chosen by the ddMMyyyy number of the
            // local current day modulo 3. Remainder 0 gives code minus ddMMyyyy, remainder 1 gives
            // yyyyddMM minus code, and remainder 2 gives code minus MMyyyydd.
            DateTime today = DateTime.Now.Date;
            // Each day and month is padded to two digits, so every layout is an eight-digit number
            // that fits in an int.
            string jj = today.Day.ToString().PadLeft(2, '0');
            string mm = today.Month.ToString().PadLeft(2, '0');
            string yyyy = today.Year.ToString();
            string fmtA = jj + mm + yyyy;           // ddMMyyyy
            string fmtB = yyyy + jj + mm;           // yyyyddMM
            string fmtC = mm + yyyy + jj;           // MMyyyydd
            // Convert throws on non-digit text, and the catch below turns that into -1.
            int cps = Convert.ToInt32(codePs8);
            int fmtAn = Convert.ToInt32(fmtA);
            int diff = (fmtAn % 3) switch
            {
                0 => cps - fmtAn,
                1 => Convert.ToInt32(fmtB) - cps,
                _ => cps - Convert.ToInt32(fmtC),
            };
            // The absolute value keeps valid keys non-negative, so -1 can only mean failure.
            return Math.Abs(diff);
        }
        catch
        {
            return -1;
        }
    }

    private static HttpClient CreateClient()
    {
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (msg, cert, chain, errors) =>
            {
                // A certificate with no policy errors passes for any host; any other certificate
                // is accepted only when the request host equals the service host in DefaultWsUrl.
                if (errors == SslPolicyErrors.None) return true;
                // Certificat auto-signé accepté uniquement pour l'hôte exact du service.
                string host = msg.RequestUri?.Host ?? string.Empty;
                return host == "41.111.149.250";
            },
        };
        // Each request has a 30-second limit on top of the caller's token; a timeout surfaces as
        // an exception, which the callers catch.
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// Cuts the text to 140 characters plus an ellipsis; null or empty input is returned unchanged.
    /// </summary>
    private static string Court(string? s) => string.IsNullOrEmpty(s) ? s! : (s.Length > 140 ? s[..140] + "…" : s);
}
