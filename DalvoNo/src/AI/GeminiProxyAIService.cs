using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using DalvoNo.AI.Services;
using DalvoNo.Modules.Core.AI;
using DalvoNo.Modules.Support;

namespace DalvoNo.AI;

/// <summary>
/// IA par proxy (D-Gemini) : le poste n'a plus AUCUNE clé Gemini. Il envoie le prompt +
/// les images au proxy DalvoNo, authentifié par son jeton (stocké chiffré DPAPI).
/// Le proxy possède la clé et le quota. Remplace l'ancien GeminiService (clé embarquée).
/// </summary>
public partial class GeminiProxyAIService : IAIService
{
    private static readonly JsonSerializerOptions CaseInsensitive = new() { PropertyNameCaseInsensitive = true };
    // Budget d'attente TOTAL par appel, tentatives et backoffs compris. Il borne le blocage
    // si le proxy ne répond jamais.
    private static readonly TimeSpan BudgetAppel = TimeSpan.FromMinutes(5);

    private readonly HttpClient _http;
    private readonly string _endpoint;

    // Résultat renvoyé par le proxy après appel Gemini mutualisé.
    private sealed record ProxyResponse([property: JsonPropertyName("text")] string Text);

    public GeminiProxyAIService(SecureConfigService config)
    {
        string token = config.GetSecret(FirstRunService.GeminiProxyTokenSecret);
        // A trailing slash is trimmed so the path joins with exactly one slash.
        string proxyUrl = config.GetSecret(FirstRunService.GeminiProxyUrlSecret).TrimEnd('/');
        _endpoint = proxyUrl + "/api/gemini";
        // ConnectTimeout + timeout global : un proxy figé, sans réponse ni fermeture de connexion,
        // ne doit jamais bloquer indéfiniment un appel IA.
        var handler = new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(15) };
        _http = new HttpClient(handler)
        {
            Timeout = BudgetAppel,
        };
        // The token is set on the default headers so every retry carries it.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>Chemin non typé : le proxy renvoie le JSON brut, nettoyé des balises markdown.</summary>
    public async Task<string> AnalyzeInvoiceAsync(string prompt, List<byte[]> imagesBytes, string? operation = null)
    {
        // Content is passed as a factory so each attempt gets newly built content.
        string raw = await PostAsync(() => BuildMultipart(prompt, imagesBytes, null, operation));
        return ReponseJsonIA.Nettoyer(raw);
    }

    /// <summary>
    /// Chemin typé : le proxy prend en charge le schéma JSON + le mode "json_object"
    /// via les paramètres extra du record (responseMimeType + temperature).
    /// </summary>
    public async Task<AiAnalysisResult<T>> AnalyzeInvoiceAsync<T>(string prompt, List<byte[]> imagesBytes, string? operation = null)
    {
        string rawResponseContent;
        try
        {
            // Only HttpRequestException and TaskCanceledException are turned into a failed result,
            // and the latter includes the client timeout. Any other exception propagates to the
            // caller.
            rawResponseContent = await PostAsync(
                () => BuildMultipart(prompt, imagesBytes, new { responseMimeType = "application/json", temperature = 0.0 }, operation));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Jamais de ParseError pour un échec d'APPEL : ici l'appel n'a pas abouti du tout —
            // l'appelant doit pouvoir distinguer réseau et erreur de données.
            return new AiAnalysisResult<T>(default, string.Empty, DecrireEchecReseau(ex));
        }

        // An empty result also comes from a proxy reply without "text", because PostAsync maps
        // that to an empty string.
        if (string.IsNullOrWhiteSpace(rawResponseContent))
            return new AiAnalysisResult<T>(default, string.Empty, "Réponse vide du proxy IA.");

        var parsed = ReponseJsonIA.Lire<T>(rawResponseContent);
        // Échec de PARSING : le JSON brut est gardé pour le diagnostic du SAV.
        _ = parsed.ParseError;

        return parsed;
    }

    private MultipartFormDataContent BuildMultipart(string prompt, List<byte[]> imagesBytes, object? requestExtras, string? operation = null)
    {
        var requestPayload = new Dictionary<string, object?> { ["prompt"] = prompt };

        // The operation field is sent only when it is not blank.
        if (!string.IsNullOrWhiteSpace(operation))
            requestPayload["operation"] = operation;

        // Mélange les paramètres extra (override responseMimeType / temperature) dans le payload.
        if (requestExtras != null)
            foreach (var prop in requestExtras.GetType().GetProperties())
                requestPayload[prop.Name] = prop.GetValue(requestExtras);

        // Extras are merged by property name after prompt and operation, so an extra with the same
        // name overwrites them. The whole payload travels as a single form field named request.
        var multipart = new MultipartFormDataContent
        {
            { new StringContent(JsonSerializer.Serialize(requestPayload)), "request" },
        };

        // A null image list sends the request with no image parts. Every part is declared as a
        // JPEG named page.jpg, whatever its bytes are.
        foreach (byte[] imgBytes in imagesBytes ?? [])
        {
            var byteContent = new ByteArrayContent(imgBytes);
            byteContent.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            multipart.Add(byteContent, "image", "page.jpg");
        }

        return multipart;
    }

    private async Task<string> PostAsync(Func<HttpContent> contentFactory)
    {
        // Rejoue la requête sur les pannes transitoires du proxy (5xx, 429, erreurs réseau).
        // Une analyse échouée chez le client déclenche un appel support coûteux — on l'évite là.
        using HttpResponseMessage response = await global::DalvoNo.AI.Services.ProxyHttpRetry.PostAsync(_http, _endpoint, contentFactory);

        // The body is read before the status check so the refusal exception carries the proxy's
        // reply.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw RefusProxyIaException.Depuis((int)response.StatusCode, body);

        var wrapper = JsonSerializer.Deserialize<ProxyResponse>(body, CaseInsensitive);
        // A missing or null text field yields an empty string rather than an exception.
        return wrapper?.Text ?? string.Empty;
    }

    private static string Truncate(string s) => s.Length <= 300 ? s : s[..300];
}
