using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Options;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;

namespace DalvoNo.Officine.Agent.Services;

/// <summary>
/// Telegram côté portail, pour <see cref="TelegramNotifier"/> : le décompte du quota d'alertes de
/// l'officine (mode bot propre) et l'envoi par le bot du portail (mode portail). L'agent s'authentifie
/// lui-même, comme pour <see cref="EventPublisher"/>.
/// </summary>
/// <remarks>
/// The send path is <see cref="TelegramAiguillage.CheminEnvoyer"/> and its reply is read by
/// <see cref="TelegramAiguillage.InterpreterReponse"/>. The consume path and both request bodies are
/// not written down in the contracts: they are taken here as <see cref="CheminConsommer"/>, a body with
/// the rule, answered by <see cref="AgentTelegramConsommerResponse"/>.
/// </remarks>
public class TelegramQuotaClient(PortalAuthClient authClient, IHttpClientFactory httpFactory,
    IOptions<AgentOptions> options, ILogger<TelegramQuotaClient> logger)
{
    public const string CheminConsommer = "/api/agent/v1/telegram/consommer";

    private readonly AgentOptions options = options.Value;

    private sealed record DemandeConsommation(string? Regle);

    private sealed record DemandeEnvoi(string ChatId, string Texte, string? ParseMode, string? Regle);

    /// <summary>Le jeton agent du moment ; <c>null</c> si l'agent n'est pas enrôlé, refusé ou le portail injoignable.</summary>
    public async Task<string?> ObtenirJetonAsync(CancellationToken ct)
    {
        try
        {
            return (await authClient.AuthentifierAsync(ct))?.AccessToken;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            logger.LogDebug(ex, "Portail injoignable pour le jeton Telegram.");
            return null;
        }
    }

    /// <summary>
    /// Décompte une alerte du quota mensuel. A refusal with a quota of zero means the plan has no
    /// Telegram alerts; any other refusal is an exhausted quota. Network errors and answers other
    /// than 2xx, 402 and 403 give PortailInjoignable, so the alert is retried later.
    /// </summary>
    public async Task<(VerdictQuotaTelegram Verdict, string Motif)> ConsommerAsync(string jeton, CancellationToken ct, string? regle = null)
    {
        try
        {
            using var requete = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(options.PortalUrl), CheminConsommer))
            {
                Content = JsonContent.Create(new DemandeConsommation(regle), options: WireJson.Options),
            };
            requete.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jeton);
            using var reponse = await httpFactory.CreateClient("telegram").SendAsync(requete, ct);
            switch ((int)reponse.StatusCode)
            {
                case >= 200 and < 300:
                    var verdict = await reponse.Content.ReadFromJsonAsync<AgentTelegramConsommerResponse>(WireJson.Options, ct);
                    if (verdict is null) return (VerdictQuotaTelegram.PortailInjoignable, "Réponse vide du portail.");
                    if (verdict.Autorise) return (VerdictQuotaTelegram.Autorise, string.Empty);
                    return verdict.Quota == 0
                        ? (VerdictQuotaTelegram.FormuleInsuffisante, verdict.Raison ?? "La formule de l'officine n'inclut pas les alertes Telegram.")
                        : (VerdictQuotaTelegram.QuotaEpuise, verdict.Raison ?? $"Quota mensuel d'alertes Telegram atteint ({verdict.Utilise}/{verdict.Quota}).");
                case 402:
                    return (VerdictQuotaTelegram.QuotaEpuise, "Quota mensuel d'alertes Telegram atteint.");
                case 403:
                    return (VerdictQuotaTelegram.FormuleInsuffisante, "La formule de l'officine n'inclut pas les alertes Telegram.");
                default:
                    return (VerdictQuotaTelegram.PortailInjoignable, $"Portail indisponible ({(int)reponse.StatusCode}).");
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            logger.LogDebug(ex, "Quota Telegram non vérifiable.");
            return (VerdictQuotaTelegram.PortailInjoignable, ex.Message);
        }
    }

    /// <summary>
    /// Envoi par le bot du portail. The pair is checked first (<see cref="TelegramAiguillage.Valider"/>);
    /// the agent token given by the caller is used, else a fresh one is asked for.
    /// </summary>
    public async Task<EnvoiPortailTelegram> EnvoyerParPortailAsync(string chatId, string texte, string? parseMode,
        string? regle, string? jetonAgent, CancellationToken ct)
    {
        var invalide = TelegramAiguillage.Valider(chatId, texte);
        if (invalide is not null) return new(ResultatEnvoiTelegram.Refuse, invalide, false);

        var jeton = jetonAgent ?? await ObtenirJetonAsync(ct);
        if (jeton is null)
            return new(ResultatEnvoiTelegram.Injoignable, "Agent non authentifié auprès du portail — envoi différé.", false);
        try
        {
            using var requete = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(options.PortalUrl), TelegramAiguillage.CheminEnvoyer))
            {
                Content = JsonContent.Create(new DemandeEnvoi(chatId, texte, parseMode, regle), options: WireJson.Options),
            };
            requete.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jeton);
            using var reponse = await httpFactory.CreateClient("telegram").SendAsync(requete, ct);
            return TelegramAiguillage.InterpreterReponse((int)reponse.StatusCode, await reponse.Content.ReadAsStringAsync(ct));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            logger.LogDebug(ex, "Envoi Telegram par le portail impossible.");
            return new(ResultatEnvoiTelegram.Injoignable, "Portail injoignable — envoi différé.", false);
        }
    }
}
