using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using DalvoNo.Modules.Configurations.Parametres.Services;

namespace DalvoNo.Officine.Agent.Services;

/// <summary>
/// Envoi d'une alerte au pharmacien sur Telegram.
/// </summary>
/// <remarks>
/// Deux chemins empruntables, mais jamais les deux à la fois. En mode
/// portail, c'est le portail qui reçoit. En mode bot propre, l'envoi se fait
/// depuis le serveur de l'officine, et c'est ici que le quota est tenu.
/// </remarks>
public class TelegramNotifier(IHttpClientFactory httpFactory, AgentConfigStore configStore,
    TelegramQuotaClient quota, ILogger<TelegramNotifier> logger)
{
    private readonly IHttpClientFactory fabriqueHttp = httpFactory;
    private readonly AgentConfigStore config = configStore;
    private readonly TelegramQuotaClient quotaTelegram = quota;
    private readonly ILogger<TelegramNotifier> journal = logger;
    private string? nomBotEnCache;
    private string? jetonDuNomEnCache;

    /// <summary>Le chat du pharmacien est-il renseigné ?</summary>
    public bool EstConfigure =>
        !string.IsNullOrWhiteSpace(ParametresCache.Current?.TelegramChatIdPharmacien);

    /// <summary>
    /// Chemin d'envoi, choisi d'après la configuration reçue et le jeton du bot.
    /// </summary>
    public ModeEnvoiTelegram Mode =>
        TelegramAiguillage.Choisir(config.ConfigRecue, config.TelegramBotToken);

    /// <summary>
    /// Signature ajoutée aux alertes envoyées automatiquement.
    /// </summary>
    private static string SignatureAutomatique =>
        Environment.NewLine + "🤖 Automatique · serveur de l'officine ("
        + Environment.MachineName + ")";

    public async Task<bool> EnvoyerAsync(string texte, CancellationToken ct)
    {
        // True only for Livre. Injoignable and Refuse both give false, so this overload cannot
        // tell "retry later" from "refused".
        return await EnvoyerAutomatiqueAsync(texte, null, ct) == ResultatEnvoiTelegram.Livre;
    }

    /// <summary>
    /// Alerte automatique — avec sa règle, soumise au quota en mode bot propre.
    /// </summary>
    public async Task<ResultatEnvoiTelegram> EnvoyerAutomatiqueAsync(string texte, string? regle, CancellationToken ct)
    {
        var chatId = ParametresCache.Current?.TelegramChatIdPharmacien?.Trim();
        if (string.IsNullOrWhiteSpace(chatId))
        {
            // Sans chat : le motif dépend de l'état du cache des paramètres.
            var sansChat = TelegramAiguillage.SansChat(ParametresCache.Charge);
            // Only the non-Refuse results are logged as deferred. Refuse is returned without a
            // log.
            if (sansChat != ResultatEnvoiTelegram.Refuse)
                journal.LogWarning("Alerte Telegram automatique ({Regle}) différée : paramètres de l'officine pas encore lus.",
                    regle ?? "sans règle");
            return sansChat;
        }

        // A null texte gives the signature alone, because concatenating null yields an empty
        // string.
        var texteSigne = texte?.TrimEnd() + SignatureAutomatique;

        // En mode portail, c'est le portail qui reçoit.
        if (Mode == ModeEnvoiTelegram.Portail)
        {
            var envoi = await EnvoyerParPortailAsync(chatId, texteSigne, null, regle, null, ct);
            if (envoi.Resultat == ResultatEnvoiTelegram.Refuse)
                // Refus du portail : journalisé, pas de renvoi.
                journal.LogInformation("Alerte Telegram automatique ({Regle}) non envoyée : {Detail}",
                    regle ?? "sans règle", envoi.Reponse);
            return envoi.Resultat;
        }

        // Bot propre : c'est ici que le quota s'applique.
        var refus = await ConsommerQuotaAsync(regle, ct);
        // A refusal or an unreachable portal stops here, before anything is sent. The quota is
        // consumed before the send, so a send that then fails still counts against it.
        if (refus is not null) return refus.Value;

        var (direct, _) = await EnvoyerBrutAsync(chatId, texteSigne, null, ct);
        return direct;
    }

    /// <summary>
    /// Quel verdict refuse l'alerte au quota depuis l'officine, le cas échéant ?
    /// </summary>
    private async Task<ResultatEnvoiTelegram?> ConsommerQuotaAsync(string? regle, CancellationToken ct)
    {
        // Null means "no refusal". In portal mode nothing is checked here, because the portal
        // applies its own limits.
        if (Mode != ModeEnvoiTelegram.BotPropre) return null;

        // Sans jeton du portail, le quota n'est pas vérifiable.
        var jeton = await quotaTelegram.ObtenirJetonAsync(ct);
        if (jeton is null)
        {
            journal.LogDebug("Portail injoignable : alerte Telegram automatique différée (quota non vérifiable).");
            return ResultatEnvoiTelegram.Injoignable;
        }

        var (verdict, motif) = await quotaTelegram.ConsommerAsync(jeton, ct, regle);
        switch (verdict)
        {
            case VerdictQuotaTelegram.Autorise: return null;
            case VerdictQuotaTelegram.PortailInjoignable: return ResultatEnvoiTelegram.Injoignable;
            default:
                // Tout autre verdict : journalisé, l'alerte est refusée.
                journal.LogInformation("Alerte Telegram automatique ({Regle}) non envoyée : {Detail}",
                    regle ?? "sans règle", motif);
                return ResultatEnvoiTelegram.Refuse;
        }
    }

    /// <summary>
    /// Envoi d'un message mis en forme (HTML), sans règle.
    /// </summary>
    public Task<bool> EnvoyerHtmlAsync(string texteHtml, CancellationToken ct)
        => EnvoyerHtmlAsync(texteHtml, regle: null, ct);

    /// <summary>
    /// Envoi mis en forme <b>soumis au quota</b> de l'officine.
    /// </summary>
    public async Task<bool> EnvoyerHtmlAsync(string texteHtml, string? regle, CancellationToken ct)
    {
        var chatId = ParametresCache.Current?.TelegramChatIdPharmacien?.Trim();
        if (string.IsNullOrWhiteSpace(chatId)) return false;

        texteHtml = texteHtml?.TrimEnd() + SignatureAutomatique;

        if (Mode == ModeEnvoiTelegram.Portail)
        {
            var envoi = await EnvoyerParPortailAsync(chatId, texteHtml, "HTML", regle, null, ct);
            // Resend only when Telegram itself rejected the message and the chat is reachable. If
            // the chat is unreachable, plain text would be refused the same way.
            if (envoi.Resultat == ResultatEnvoiTelegram.Refuse && envoi.RefusParTelegram
                && !TelegramAiguillage.EstChatInjoignable(envoi.Reponse))
            {
                // HTML refusé par Telegram via le portail, chat joignable :
                // le message repart en texte brut.
                journal.LogWarning("Envoi HTML refusé via le portail ({Detail}) — renvoi en texte brut.", envoi.Reponse);
                // The retry goes through the same wrapper, so an unreachable-chat refusal still
                // gets the advice appended.
                envoi = await EnvoyerParPortailAsync(chatId, EnTexteBrut(texteHtml), null, regle, null, ct);
            }
            return envoi.Resultat == ResultatEnvoiTelegram.Livre;
        }

        // Quota refusé ou portail injoignable : rien n'est envoyé.
        if (await ConsommerQuotaAsync(regle, ct) is not null) return false;

        var (resultat, detail) = await EnvoyerBrutAsync(chatId, texteHtml, "HTML", ct);
        // Only a parse error triggers a resend; other refusals are final. The quota was consumed
        // once before the first attempt, and the plain-text resend does not consume it again.
        if (resultat == ResultatEnvoiTelegram.Refuse && detail.Contains("can't parse", StringComparison.OrdinalIgnoreCase))
        {
            // HTML refusé : l'alerte part quand même, en texte brut.
            journal.LogWarning("Telegram a refusé le HTML ({Detail}) — renvoi en texte brut.", detail);
            (resultat, _) = await EnvoyerBrutAsync(chatId, EnTexteBrut(texteHtml), null, ct);
        }
        return resultat == ResultatEnvoiTelegram.Livre;
    }

    /// <summary>
    /// Même envoi, détail rendu, par le chemin courant.
    /// </summary>
    public Task<(ResultatEnvoiTelegram Resultat, string Detail)> EnvoyerDetailAsync(string chatId, string texte, CancellationToken ct)
        => EnvoyerDetailAsync(chatId, texte, Mode, null, ct);

    /// <summary>
    /// Même envoi, chemin choisi par l'appelant. Le jeton de l'agent est
    /// transmis au portail s'il a été fourni.
    /// </summary>
    public async Task<(ResultatEnvoiTelegram Resultat, string Detail)> EnvoyerDetailAsync(
        string chatId, string texte, ModeEnvoiTelegram mode, string? jetonAgent, CancellationToken ct,
        string? regle = null)
    {
        // Any mode other than Portail sends directly, with no quota check on this path.
        if (mode != ModeEnvoiTelegram.Portail)
            return await EnvoyerBrutAsync(chatId, texte, null, ct);

        var envoi = await EnvoyerParPortailAsync(chatId, texte, null, regle, jetonAgent, ct);
        return (envoi.Resultat, envoi.Reponse);
    }

    /// <summary>
    /// Via le portail (<see cref="TelegramQuotaClient"/>).
    /// </summary>
    private async Task<EnvoiPortailTelegram> EnvoyerParPortailAsync(
        string chatId, string texte, string? parseMode, string? regle, string? jetonAgent, CancellationToken ct)
    {
        var envoi = await quotaTelegram.EnvoyerParPortailAsync(chatId, texte, parseMode, regle, jetonAgent, ct);
        // Chat injoignable sans conseil du portail : le conseil est ajouté ici.
        if (envoi.Resultat == ResultatEnvoiTelegram.Refuse && TelegramAiguillage.EstChatInjoignable(envoi.Reponse)
            && !envoi.Reponse.Contains("/start", StringComparison.Ordinal))
        {
            // The portal path has no bot token here, so the advice uses the generic bot name.
            envoi = envoi with { Reponse = envoi.Reponse + ConseilChatInjoignable(null) };
        }
        return envoi;
    }

    /// <summary>
    /// Envoi brut depuis le serveur de l'officine — classifié (<see cref="ResultatEnvoiTelegram"/>).
    /// </summary>
    private async Task<(ResultatEnvoiTelegram Resultat, string Detail)> EnvoyerBrutAsync(
        string chatId, string texte, string? parseMode, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(chatId))
            return (ResultatEnvoiTelegram.Refuse, "Chat cible vide.");

        var jeton = config.TelegramBotToken;
        // A missing token is reported as Injoignable rather than Refuse, so callers treat it as
        // something to retry later.
        if (string.IsNullOrWhiteSpace(jeton))
        {
            // Jeton absent : le message dit si la configuration du portail a
            // déjà été reçue.
            var causeProbable = config.ConfigRecue
                ? "Configuration Telegram de l'officine modifiée pendant l'envoi — nouvelle tentative bientôt."
                : "L'agent n'a pas encore reçu sa configuration du portail. Vérifiez qu'il est bien enrôlé (Paramètres ▸ Accès mobile) et connecté à Internet.";
            return (ResultatEnvoiTelegram.Injoignable, causeProbable);
        }

        try
        {
            var client = fabriqueHttp.CreateClient("telegram");
            var corps = new Dictionary<string, string> { ["chat_id"] = chatId, ["text"] = texte };
            // parse_mode is left out for plain text, so Telegram does not try to parse markup in
            // it.
            if (parseMode is not null) corps["parse_mode"] = parseMode;
            using var contenu = new FormUrlEncodedContent(corps);

            using var reponse = await client.PostAsync($"https://api.telegram.org/bot{jeton}/sendMessage", contenu, ct);
            var lue = await reponse.Content.ReadAsStringAsync(ct);
            // A body that is not JSON makes Parse throw. The catch below then reports it as
            // Injoignable, not Refuse.
            using var doc = JsonDocument.Parse(lue);
            var racine = doc.RootElement;

            if (racine.TryGetProperty("ok", out var ok) && ok.GetBoolean())
            {
                // Qui a été joint — lu sur la réponse, sans appel.
                var chat = racine.GetProperty("result").GetProperty("chat");
                // A group or channel has a title. A private chat gives "first last". When both
                // names are missing the joined string is a single space, which the check below
                // turns into "".
                var nom = chat.TryGetProperty("title", out var titre) ? titre.GetString()
                        : (chat.TryGetProperty("first_name", out var prenom) ? prenom.GetString() : "") + " "
                          + ((chat.TryGetProperty("last_name", out var nom2) ? nom2.GetString() : "") ?? "").Trim();
                return (ResultatEnvoiTelegram.Livre, string.IsNullOrWhiteSpace(nom) ? "" : nom.Trim());
            }

            var description = racine.TryGetProperty("description", out var desc) ? desc.GetString() : "réponse inattendue de Telegram";
            description ??= "refus de Telegram";
            // Chat injoignable : le remède est une action du pharmacien, pas un
            // défaut du message — ajouté au détail, sans changer le motif.
            var conseil = await ConseilSiChatInjoignableAsync(description, jeton, ct);
            // The advice is appended only to the detail; the result stays Refuse.
            return (ResultatEnvoiTelegram.Refuse, description + conseil);
        }
        catch (Exception oubli)
        {
            journal.LogDebug(oubli, "Envoi Telegram en échec (transitoire).");
            return (ResultatEnvoiTelegram.Injoignable, oubli.Message);
        }
    }

    /// <summary>
    /// Conseil ajouté quand le chat est injoignable, avec le nom du bot si
    /// on peut le lire.
    /// </summary>
    private async Task<string> ConseilSiChatInjoignableAsync(string description, string jeton, CancellationToken ct)
    {
        if (!TelegramAiguillage.EstChatInjoignable(description)) return string.Empty;
        return ConseilChatInjoignable(await ObtenirNomBotAsync(jeton, ct));
    }

    private static string ConseilChatInjoignable(string? nomBot)
    {
        // Used when getMe could not supply the bot's username.
        var bot = string.IsNullOrWhiteSpace(nomBot) ? "le bot DalvoNo" : $"@{nomBot}";
        return $" — ouvrez Telegram, écrivez à {bot} et envoyez « /start », puis réessayez (un bot ne peut pas écrire le premier).";
    }

    /// <summary>
    /// Tags are stripped before entities are decoded, so "&amp;lt;b&amp;gt;" ends up as a literal
    /// "&lt;b&gt;". "&amp;amp;" is decoded last, so "&amp;amp;lt;" gives "&amp;lt;" rather than
    /// "&lt;".
    /// </summary>
    private static string EnTexteBrut(string html)
        => Regex.Replace(html, @"<[^>]+>", string.Empty).Replace("&lt;", "<").Replace("&gt;", ">").Replace("&amp;", "&");

    /// <summary>
    /// Le @nom du bot, lu sur <c>getMe</c> et gardé tant que le jeton ne
    /// change pas — sans appel ajouté à chaque envoi.
    /// </summary>
    private async Task<string?> ObtenirNomBotAsync(string jeton, CancellationToken ct)
    {
        // The name is reused only when it was read with this same token, so a token change forces
        // a new getMe. A failed lookup stores nothing and is retried on the next refusal.
        if (jetonDuNomEnCache == jeton && nomBotEnCache is not null) return nomBotEnCache;
        try
        {
            using var reponse = await fabriqueHttp.CreateClient("telegram")
                .GetAsync($"https://api.telegram.org/bot{jeton}/getMe", ct);
            using var doc = JsonDocument.Parse(await reponse.Content.ReadAsStringAsync(ct));
            var racine = doc.RootElement;
            if (racine.TryGetProperty("ok", out var ok) && ok.GetBoolean()
                && racine.GetProperty("result").TryGetProperty("username", out var username))
            {
                nomBotEnCache = username.GetString();
                jetonDuNomEnCache = jeton;
                return nomBotEnCache;
            }
        }
        catch (Exception oubli)
        {
            journal.LogDebug(oubli, "getMe indisponible — conseil Telegram sans le nom du bot.");
        }
        return null;
    }
}
