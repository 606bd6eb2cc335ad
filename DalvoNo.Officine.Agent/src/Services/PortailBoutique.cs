using System.Net.Http.Headers;
using System.Net.Http.Json;
using DalvoNo.Portal.Contracts;

namespace DalvoNo.Officine.Agent.Services;

/// <summary>
/// Requêtes de la boutique en ligne vers le portail (client nommé « portal-boutique ») : jeton agent frais à chaque
/// passe, corps JSON du fil (<see cref="WireJson.Options"/>). Partagé par le pousseur de vitrine, le synchroniseur
/// des commandes et la vidange de leur sortie.
/// </summary>
internal static class PortailBoutique
{
    public static async Task<HttpResponseMessage> EnvoyerAsync(IHttpClientFactory fabrique, AgentOptions options,
        HttpMethod methode, string chemin, string jeton, object? corps, CancellationToken ct)
    {
        using var requete = new HttpRequestMessage(methode, new Uri(new Uri(options.PortalUrl), chemin));
        requete.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jeton);
        if (corps is not null)
            requete.Content = JsonContent.Create(corps, corps.GetType(), options: WireJson.Options);
        return await fabrique.CreateClient("portal-boutique").SendAsync(requete, ct);
    }
}
