using System.Net.Http;

namespace DalvoNo.AI;

public partial class GeminiProxyAIService
{
    /// <summary>Message d'un appel au proxy IA qui n'a pas abouti (délai dépassé ou réseau), distinct d'une erreur de données.</summary>
    private static string DecrireEchecReseau(Exception ex) => ex is TaskCanceledException
        ? "Le proxy IA n'a pas répondu à temps."
        : "Proxy IA injoignable : " + ex.Message;
}
