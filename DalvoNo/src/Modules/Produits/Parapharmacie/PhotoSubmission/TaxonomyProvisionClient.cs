/*
 * Sends products to a remote taxonomy service and turns its JSON replies into ProvisionResultData
 * objects. Each public call first goes through BuildAuthClientAsync, which gets a bearer token
 * once through EnsureAuthenticatedAsync and caches it on the instance. It then builds a fresh
 * HttpClient carrying that token and the optional officine header. ProvisionBatchAsync uploads
 * photos as multipart parts grouped by item index, and ParseBatchResponse maps the reply back to
 * request order. ProvisionSignalsBatchAsync posts a JSON list and parses each array element, and
 * both methods hand per-product decoding to ParseSingleResult.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace DalvoNo.Modules.Produits.Parapharmacie.PhotoSubmission;

/// <summary>
/// Appelle POST /api/v1/taxonomy/provision-batch sur le serveur.
/// Envoie les photos des produits au format multipart/form-data.
/// </summary>
public sealed class TaxonomyProvisionClient
{
    private readonly string _apiBase;
    private readonly string _username;
    private readonly string _password;
    private readonly string? _referenceOfficine;
    /// <summary>
    /// Bearer token cached after the first successful authentication and reused by later calls on
    /// this instance; while it is null or empty, the next call authenticates again.
    /// </summary>
    private string? _jwtToken;

    /// <summary>
    /// Header carrying the officine reference, added only when that reference is not blank.
    /// </summary>
    private const string HeaderOfficine = "X-Officine-IA";

    public TaxonomyProvisionClient(string apiBase, string username, string password, string? referenceOfficine = null)
    {
        _apiBase           = apiBase;
        _username          = username;
        _password          = password;
        _referenceOfficine = referenceOfficine;
    }

    private async Task EnsureAuthenticatedAsync()
    {
        // A cached token skips both the credential check and the auth request.
        if (!string.IsNullOrEmpty(_jwtToken)) return;

        if (string.IsNullOrWhiteSpace(_username) || string.IsNullOrWhiteSpace(_password))
            throw new InvalidOperationException(
                "Sync API credentials not configured (SyncApiUsername/SyncApiPassword missing in the main app's connection.json).");

        // The auth request uses its own short-lived client with default settings, separate from
        // the client that BuildAuthClientAsync returns.
        using var httpClient = new HttpClient();
        var authResponse = await httpClient.PostAsJsonAsync(
            _apiBase.TrimEnd('/') + "/api/auth/token",
            new { username = _username, password = _password });
        if (!authResponse.IsSuccessStatusCode)
        {
            var body = await authResponse.Content.ReadAsStringAsync();
            throw new HttpRequestException($"Auth {(int)authResponse.StatusCode}: {body}");
        }
        // The reply must be JSON with a token property; GetProperty throws if it is absent, and a
        // JSON null leaves _jwtToken null, so the next call authenticates again.
        using var authDoc = JsonDocument.Parse(await authResponse.Content.ReadAsStringAsync());
        _jwtToken = authDoc.RootElement.GetProperty("token").GetString();
    }

    private async Task<HttpClient> BuildAuthClientAsync()
    {
        await EnsureAuthenticatedAsync();
        // Each call gets a new client with a three-minute timeout, which the calling method
        // disposes through its using declaration.
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
        if (!string.IsNullOrEmpty(_jwtToken))
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _jwtToken);
        if (!string.IsNullOrWhiteSpace(_referenceOfficine))
            client.DefaultRequestHeaders.Add(HeaderOfficine, _referenceOfficine);
        return client;
    }

    /// <summary>
    /// Envoie un ou plusieurs produits en un seul appel multipart.
    /// </summary>
    public async Task<List<ProvisionResultData>> ProvisionBatchAsync(
        IReadOnlyList<ProvisionRequestItem> items)
    {
        using var client = await BuildAuthClientAsync();
        using var content = new MultipartFormDataContent();

        // Every photo of item i becomes a JPEG part in form field product_i, so the index carries
        // the grouping: two photos for item 0 and one for item 1 give parts product_0, product_0,
        // product_1. An item without photos adds no part but still takes a result slot in the
        // parsed reply.
        for (int i = 0; i < items.Count; i++)
        {
            foreach (var photo in items[i].Photos)
            {
                var photoContent = new ByteArrayContent(photo);
                photoContent.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
                content.Add(photoContent, $"product_{i}", "photo.jpg");
            }
        }

        var response = await client.PostAsync(_apiBase.TrimEnd('/') + "/api/v1/taxonomy/provision-batch", content);
        // The body is read before the status check so a failure message can include the server's
        // reply text.
        var json = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Provision-batch {(int)response.StatusCode}: {json}");

        // For an array reply, items.Count rather than the reply length fixes how many results come
        // back, keeping them aligned to request order.
        return ParseBatchResponse(items.Count, json);
    }

    /// <summary>
    /// Envoie une liste d'identifiants catalogue (GS1 ou CIP/CAB) — déclenche le mode
    /// "signals" côté serveur.
    /// </summary>
    public async Task<List<ProvisionResultData>> ProvisionSignalsBatchAsync(IReadOnlyList<string> signals)
    {
        using var client = await BuildAuthClientAsync();
        // The identifiers are posted as a JSON object whose signals property holds the list.
        var response = await client.PostAsJsonAsync(
            _apiBase.TrimEnd('/') + "/api/v1/taxonomy/provision-signals",
            new { signals });
        var json = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Provision-signals {(int)response.StatusCode}: {json}");

        using var doc  = JsonDocument.Parse(json);
        var out_       = new List<ProvisionResultData>(signals.Count);
        // A non-array reply yields an empty list; otherwise the result count follows the reply
        // array, and signals.Count only presizes the list.
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            return out_;
        foreach (var r in doc.RootElement.EnumerateArray())
            out_.Add(ParseSingleResult(r));

        return out_;
    }

    /// <summary>
    /// Expects an array holding one inner array per submitted item, in request order, and keeps
    /// only the first element of each inner array. Example: for three items, the reply
    /// [[a,b],[],"x"] gives a's result, a failed result for no product detected, and a failed
    /// result for unexpected format.
    /// </summary>
    private static List<ProvisionResultData> ParseBatchResponse(int itemCount, string json)
    {
        var results = new List<ProvisionResultData>(itemCount);
        using var doc  = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // An object reply is decoded as one result however many items were sent, so the list then
        // has a single entry.
        if (root.ValueKind != JsonValueKind.Array)
        {
            // Réponse d'un seul produit (non-array) — enveloppée dans le premier slot.
            results.Add(ParseSingleResult(root));
            return results;
        }

        var arr = root.EnumerateArray().ToList();
        for (int i = 0; i < itemCount; i++)
        {
            // Slots beyond the reply length get a synthesized failed result, so this branch always
            // returns exactly itemCount entries.
            if (i >= arr.Count) { results.Add(new ProvisionResultData { Verdict = "failed", VerdictReason = "Aucun résultat reçu du serveur." }); continue; }
            var productArr = arr[i];
            if (productArr.ValueKind != JsonValueKind.Array)
            { results.Add(new ProvisionResultData { Verdict = "failed", VerdictReason = "Format de réponse inattendu." }); continue; }

            var phases = productArr.EnumerateArray().ToList();
            if (phases.Count == 0)
            { results.Add(new ProvisionResultData { Verdict = "failed", VerdictReason = "Aucun produit détecté." }); continue; }

            results.Add(ParseSingleResult(phases[0]));
        }
        return results;
    }

    /// <summary>
    /// Reads one product object and accepts several reply shapes; a property that is absent leaves
    /// its field null.
    /// </summary>
    private static ProvisionResultData ParseSingleResult(JsonElement root)
    {
        var result = new ProvisionResultData();

        // committedProductId
        if (root.TryGetProperty("committedProductId", out var idEl) && idEl.ValueKind == JsonValueKind.String)
            result.CommittedProductId = Guid.TryParse(idEl.GetString(), out var g) ? g : null;

        // Format compact (signals, bypass decomposition) : chaque slot est un envelope
        // plat avec `id` + `verdict` + `commitReason`, sans le `decomposeJson` imbriqué
        // (metadata produit introuvable dans ERP.CATALOGUE_DRUG). Le DTO attend
        // `committedProductId`, alors on traduit ici plutôt que de changer le contrat serveur.
        if (result.CommittedProductId is null
            && root.TryGetProperty("id", out var compactIdEl) && compactIdEl.ValueKind == JsonValueKind.String)
            result.CommittedProductId = Guid.TryParse(compactIdEl.GetString(), out var compactG) ? compactG : null;
        // The id comes from committedProductId, then id, then productId, each tried only while no
        // Guid has been found; a present but unparseable string also leaves it null, so the next
        // name is tried.
        if (result.CommittedProductId is null
            && root.TryGetProperty("productId", out var productIdEl) && productIdEl.ValueKind == JsonValueKind.String)
            result.CommittedProductId = Guid.TryParse(productIdEl.GetString(), out var productG) ? productG : null;

        // verdict — two formats:
        //   string:  "verdict": "approved"           (deduplication stage)
        //   object:  "verdict": { "decision": "approved", "confidence": 0.95, ... }  (decomposition stage)
        if (root.TryGetProperty("verdict", out var verdictEl))
        {
            // A string verdict sets only Verdict; an object verdict can also carry confidence and
            // reason.
            if (verdictEl.ValueKind == JsonValueKind.String)
            {
                result.Verdict = verdictEl.GetString();
            }
            else if (verdictEl.ValueKind == JsonValueKind.Object)
            {
                if (verdictEl.TryGetProperty("decision", out var dec))
                    result.Verdict = dec.GetString();
                if (verdictEl.TryGetProperty("confidence", out var conf))
                    result.VerdictConfidence = conf.GetDecimal();
                if (verdictEl.TryGetProperty("reason", out var rsn))
                    result.VerdictReason = rsn.GetString();
            }
        }

        // verdictConfidence at root level (compact format / synthesized failures) — overrides
        // nested confidence if both present.
        if (root.TryGetProperty("verdictConfidence", out var rootConf))
            result.VerdictConfidence = rootConf.GetDecimal();
        // verdictReason — centralized human-readable reason for a failed/duplicate/approved verdict.
        if (root.TryGetProperty("verdictReason", out var reasonEl))
            result.VerdictReason = reasonEl.GetString();

        // decomposeJson (string JSON) — metadata déjà parsée
        if (root.TryGetProperty("decomposeJson", out var djEl) && djEl.ValueKind == JsonValueKind.String)
        {
            // decomposeJson holds JSON text inside a string, so it is parsed a second time; a null
            // or empty string is skipped.
            var djStr = djEl.GetString();
            if (!string.IsNullOrEmpty(djStr))
            {
                try
                {
                    // Fields assigned before a parse or type error stay set, because the catch
                    // only stops the rest of the decomposition.
                    using var docDj = JsonDocument.Parse(djStr);
                    var dj = docDj.RootElement;
                    if (dj.TryGetProperty("nomCommercial", out var nom))   result.NomCommercial = nom.GetString();
                    if (dj.TryGetProperty("fabricant",     out var fab))   result.Fabricant     = fab.GetString();
                    if (dj.TryGetProperty("gamme",         out var gam))   result.Gamme         = gam.GetString();
                    if (dj.TryGetProperty("categorie",     out var cat))   result.CategorieNom  = cat.GetString();
                    if (dj.TryGetProperty("forme",         out var form))  result.FormeNom      = form.GetString();

                    // attributs array → pour affichage dans le résultat batch
                    if (dj.TryGetProperty("attributs", out var attrs) && attrs.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var a in attrs.EnumerateArray())
                        {
                            // Attributes without a non-blank nom are dropped; a missing label
                            // becomes an empty string and a non-string valeur becomes null.
                            var attNom  = a.TryGetProperty("nom",   out var n) ? n.GetString() ?? "" : "";
                            if (string.IsNullOrWhiteSpace(attNom)) continue;

                            result.Attributs.Add(new ProvisionAttribut
                            {
                                NomTechnique = attNom,
                                Label        = a.TryGetProperty("label", out var l) ? l.GetString() ?? "" : "",
                                Valeur       = a.TryGetProperty("valeur", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null,
                            });
                        }
                    }
                }
                catch { /* décomposition optionnelle */ }
            }
        }

        return result;
    }
}
