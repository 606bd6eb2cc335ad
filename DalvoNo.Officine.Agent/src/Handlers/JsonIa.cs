using System.Text.Json;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Désérialisation tolérante de la réponse JSON de l'IA.
/// </summary>
internal static class JsonIa
{
    public static T? Deserialiser<T>(string brut) where T : class
    {
        // Only the parsed value is kept; when the reply can't be read it is null, and the caller
        // must handle that.
        return DalvoNo.Modules.Core.AI.ReponseJsonIA.Lire<T>(brut).Parsed;
    }
}
