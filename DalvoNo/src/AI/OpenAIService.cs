using System.Net.Http;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using DalvoNo.Modules.Core.AI;

namespace DalvoNo.AI;

/// <summary>
/// Implémentation du port <see cref="IAIService"/> s'appuyant sur l'API Chat Completions d'OpenAI.
/// Modèle par défaut : <c>gpt-4o-mini</c> (vision + extraction structurée JSON, ~10× moins cher que GPT-4o).
///
/// Le SDK <c>OpenAI</c> 2.10.0 a une API mouvante entre 2.x mineures ; on utilise directement HttpClient
/// pour rester déterministe. L'implémentation peut être remplacée facilement plus tard par le SDK
/// officiel si souhaité (l'interface ne change pas).
/// </summary>
public class OpenAIService : IAIService
{
    private const string Endpoint = "https://api.openai.com/v1/chat/completions";
    private const string Model    = "gpt-4o-mini";

    // HttpClient statique partagé (recommandation MS : ne pas créer un client par requête).
    // Socket exhaustion est un risque réel sur un processus longue durée avec ce pattern.
    //
    // Timeout : 180 s (3 min) — un modèle vision sur des images de gros scannés peut dépasser 100 s, on
    // garde une marge confortable.
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(180)
    };

    private readonly string _apiKey;

    public OpenAIService(string apiKey)
    {
        _apiKey = apiKey;
    }

    /// <inheritdoc />
    public async Task<string> AnalyzeInvoiceAsync(string prompt, List<byte[]> imagesBytes, string? operation = null)
    {
        // The operation argument is not used by this service.
        var body = BuildBody(prompt, imagesBytes, jsonMode: false);
        var rawResponse = await CallAsync(body, "untyped");
        return ExtractAssistantText(rawResponse) ?? string.Empty;
    }

    /// <inheritdoc />
    public async Task<AiAnalysisResult<T>> AnalyzeInvoiceAsync<T>(string prompt, List<byte[]> imagesBytes, string? operation = null)
    {
        var body = BuildBody(prompt, imagesBytes, jsonMode: true);

        string rawResponse, content;
        try
        {
            // Every exception becomes a failed result carrying the full exception chain. This
            // includes the HttpRequestException thrown on a non-success status and the 180-second
            // timeout.
            rawResponse = await CallAsync(body, "typed");
        }
        catch (Exception ex)
        {
            // Format recursif : type + message pour CHAQUE niveau de l'InnerException, puis la stack.
            // Indispensable pour le diagnostic des hangs HttpClient qui sont souvent masqués
            // derrière plusieurs couches (TimeoutException > HttpRequestException > TaskCancelled).
            var fullMessage = FormatExceptionChain(ex);
            return new AiAnalysisResult<T>(default, string.Empty, fullMessage);
        }

        content = ExtractAssistantText(rawResponse) ?? string.Empty;
        // This also covers a reply missing choices, message or content, because
        // ExtractAssistantText returns null for those.
        if (string.IsNullOrWhiteSpace(content))
            return new AiAnalysisResult<T>(default, string.Empty, "Réponse vide de l'IA.");

        try
        {
            var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // A JSON literal null deserializes to null and is reported as an error, not a success.
            // The raw content is kept on both failure paths for diagnosis.
            var parsed = System.Text.Json.JsonSerializer.Deserialize<T>(content, options);
            return new AiAnalysisResult<T>(parsed, content, parsed is null ? "Désérialisation a renvoyé null." : null);
        }
        catch (System.Text.Json.JsonException jsonEx)
        {
            return new AiAnalysisResult<T>(default, content, jsonEx.Message);
        }
    }

    // ------------------------------------------------------------------
    //  Construction du body OpenAI
    // ------------------------------------------------------------------

    /// <summary>
    /// Construit le body Chat Completions : le prompt texte suivi des images encodées en base64,
    /// avec le mode JSON imposé si demandé.
    /// </summary>
    private static object BuildBody(string prompt, List<byte[]>? images, bool jsonMode)
    {
        // Format OpenAI Chat Completions vision : content array mélangeant text + image_url.
        var contentParts = new List<object>
        {
            new { type = "text", text = prompt },
        };

        // Parts keep their order, with the prompt first and then the pages as given. Each page is
        // sent as a base64 JPEG data URL, whatever its real format.
        if (images != null)
        {
            foreach (var imgBytes in images)
            {
                var b64 = Convert.ToBase64String(imgBytes);
                contentParts.Add(new
                {
                    type = "image_url",
                    image_url = new { url = $"data:image/jpeg;base64,{b64}" },
                });
            }
        }

        var messages = new object[]
        {
            new { role = "user", content = contentParts.ToArray() },
        };

        // Both bodies use temperature 0. Only the typed path asks for a JSON object response.
        return jsonMode
            ? new
            {
                model = Model,
                response_format = new { type = "json_object" },
                temperature = 0.0,
                messages,
            }
            : new
            {
                model = Model,
                temperature = 0.0,
                messages,
            };
    }

    // ------------------------------------------------------------------
    //  Appel HTTP
    // ------------------------------------------------------------------

    private async Task<string> CallAsync(object body, string label)
    {
        var fullBody = System.Text.Json.JsonSerializer.Serialize(body);
        using var req = new HttpRequestMessage(HttpMethod.Post, Endpoint)
        {
            Content = new StringContent(fullBody, Encoding.UTF8, "application/json"),
        };
        // The key goes on each request rather than on the client's default headers, because every
        // instance shares the one static HttpClient.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        var sw = Stopwatch.StartNew();
        // The 180-second client timeout applies here and surfaces as a TaskCanceledException.
        using var resp = await _http.SendAsync(req);
        sw.Stop();
        // The body is read before the status check so the thrown message includes OpenAI's error
        // text.
        var content = await resp.Content.ReadAsStringAsync();

        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"OpenAI HTTP {(int)resp.StatusCode}: {content}");

        return content;
    }

    /// <summary>
    /// Extrait le texte de l'assistant (<c>choices[0].message.content</c>) de la réponse JSON,
    /// ou null si la réponse est illisible ou incomplète.
    /// </summary>
    private static string? ExtractAssistantText(string responseJson)
    {
        try
        {
            // Any unexpected shape, such as a non-object root or non-string content, throws here
            // and is turned into null by the catch.
            using var doc = System.Text.Json.JsonDocument.Parse(responseJson);
            if (!doc.RootElement.TryGetProperty("choices", out var choices)) return null;
            if (choices.GetArrayLength() == 0) return null;
            var firstChoice = choices[0];
            if (!firstChoice.TryGetProperty("message", out var msg)) return null;
            if (!msg.TryGetProperty("content", out var contentProp)) return null;
            return contentProp.GetString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Formatte la chaîne des InnerException avec leur type + message pour CHAQUE niveau,
    /// suivie de la stack trace complète. Indispensable pour diagnostiquer les hangs HttpClient qui sont souvent
    /// masqués derrière plusieurs couches d'exceptions wrappées (TimeoutException &gt; HttpRequestException
    /// &gt; TaskCanceledException).
    /// </summary>
    private static string FormatExceptionChain(Exception ex)
    {
        var sb = new System.Text.StringBuilder();
        var i = 0;
        var cur = ex;
        // For example, a TaskCanceledException wrapping a TimeoutException gives lines [0] and
        // [1]. ex.ToString then repeats the chain with its stack traces.
        while (cur is not null)
        {
            sb.AppendLine($"[{i}] {cur.GetType().FullName}: {cur.Message}");
            cur = cur.InnerException;
            i++;
        }
        sb.AppendLine();
        sb.AppendLine("Stack trace:");
        sb.AppendLine(ex.ToString());
        return sb.ToString();
    }
}
