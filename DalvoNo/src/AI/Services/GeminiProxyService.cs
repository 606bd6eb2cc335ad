/*
 * Sends a prompt, with an optional system prompt, to a proxy endpoint and returns the text field
 * of its JSON reply. GeminiProxyService reads the proxy URL and bearer token from
 * SecureConfigService at construction and reuses one HttpClient for every call. Each POST goes
 * through ProxyHttpRetry, which repeats it only when the connection itself fails. An error status
 * is never retried and becomes an HttpRequestException.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace DalvoNo.AI.Services;

public class GeminiProxyService
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public GeminiProxyService(SecureConfigService config)
    {
        string? token = config.GetSecret("GeminiProxyToken");

        // Dropping trailing slashes keeps a single separator before "/api/gemini".
        _baseUrl = config.GetSecret("GeminiProxyUrl").TrimEnd('/');

        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    public async Task<string> CallGeminiAsync(string prompt, string? systemPrompt = null)
    {
        // The body is built by a factory so that every retry sends freshly created content.
        var response = await ProxyHttpRetry.PostAsync(
            _http,
            $"{_baseUrl}/api/gemini",
            () => JsonContent.Create(
                new
                {
                    Prompt = prompt,
                    Model = "gemini-3-flash-preview",
                    SystemPrompt = systemPrompt
                }));

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var apiError = await response.Content.ReadAsStringAsync();
                // Error bodies longer than 300 characters are cut to their first 300 for the
                // message.
                var apercu = apiError.Length > 300 ? apiError[..300] : apiError;
                throw new HttpRequestException($"Proxy IA a répondu {(int)response.StatusCode}: {apercu}");
            }

            var result = await response.Content.ReadFromJsonAsync<GeminiResponse>();

            return result?.Text ?? string.Empty;
        }
    }

    private record GeminiResponse(string Text);
}

public static class ProxyHttpRetry
{
    /// <summary>
    /// Two delays allow three attempts: 2 s before the second and 5 s before the third. A third
    /// connection failure propagates, and other errors propagate at once.
    /// </summary>
    private static readonly TimeSpan[] Backoffs = { TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5) };

    public static async Task<HttpResponseMessage> PostAsync(
        HttpClient http,
        string url,
        Func<HttpContent> contentFactory)
    {
        int attempt = 0;

        while (true)
        {
            try
            {
                return await http.PostAsync(url, contentFactory());
            }
            catch (HttpRequestException ex) when (attempt < Backoffs.Length && EstErreurConnexion(ex))
            {
                await Task.Delay(Backoffs[attempt]);
            }

            attempt++;
        }
    }

    public static bool EstErreurConnexion(Exception ex)
        => ex is HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError
                                                       or HttpRequestError.ConnectionError
                                                       or HttpRequestError.SecureConnectionError };
}
