using DalvoNo.Modules.Support;

namespace DalvoNo.AI.Services;

/// <summary>
/// Gère la première exécution du poste : stocke l'URL du proxy IA et le jeton
/// en secret chiffré DPAPI. Le jeton remplace l'ancienne clé Gemini embarquée :
/// le poste passe désormais toutes ses requêtes IA par le proxy mutualisé.
/// </summary>
public class FirstRunService
{
    /// <summary>
    /// These names are the storage keys that GeminiProxyAIService reads. Renaming them orphans
    /// secrets that are already stored.
    /// </summary>
    public const string GeminiProxyTokenSecret = "GeminiProxyToken";
    public const string GeminiProxyUrlSecret = "GeminiProxyUrl";

    private readonly SecureConfigService _config;

    public FirstRunService(SecureConfigService config)
    {
        _config = config;
    }

    /// <summary>True si le jeton et l'URL du proxy sont en config (poste déjà provisionné).</summary>
    public bool IsConfigured()
        => _config.HasSecret(GeminiProxyTokenSecret) && _config.HasSecret(GeminiProxyUrlSecret);

    /// <summary>
    /// Stocke l'URL du proxy et le jeton.
    /// + publie via PosteJetonMachine pour que SuperVoice et les lecteurs externes
    /// trouvent automatiquement les credentials sans demander à l'utilisateur.
    /// </summary>
    public void Configure(string proxyUrl, string proxyToken)
    {
        _config.StoreSecret(GeminiProxyUrlSecret, proxyUrl);
        _config.StoreSecret(GeminiProxyTokenSecret, proxyToken);
        // Publishing happens only after both secrets are stored locally. If storing throws,
        // nothing is published.
        PosteJetonMachine.Publier(proxyUrl, proxyToken);
    }
}
