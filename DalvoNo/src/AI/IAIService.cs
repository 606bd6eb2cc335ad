namespace DalvoNo.Modules.Core.AI;

/// <summary>
/// Service d'analyse par IA (proxy DalvoNo ou OpenAI) : un prompt et des images (pages de facture,
/// vignettes, ...) en entrée, la réponse JSON du modèle en sortie.
/// Implémenté par GeminiProxyAIService, OpenAIService et AiIndisponibleService.
/// </summary>
public interface IAIService
{
    /// <summary>Réponse brute (JSON nettoyé des balises markdown).</summary>
    Task<string> AnalyzeInvoiceAsync(string prompt, List<byte[]> imagesBytes, string? operation = null);

    /// <summary>Réponse lue en <typeparamref name="T"/> ; une erreur d'appel ou de lecture est
    /// rendue dans <see cref="AiAnalysisResult{T}.ParseError"/>.</summary>
    Task<AiAnalysisResult<T>> AnalyzeInvoiceAsync<T>(string prompt, List<byte[]> imagesBytes, string? operation = null);
}
