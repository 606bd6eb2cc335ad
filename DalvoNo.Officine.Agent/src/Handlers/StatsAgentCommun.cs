using System.Text.Json;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Petits utilitaires partagés par les gestionnaires de statistiques.
/// </summary>
public static class StatsAgentCommun
{
    /// <summary>
    /// Returns the default when the payload is blank or deserializes to null; malformed JSON still
    /// throws.
    /// </summary>
    public static T Lire<T>(AgentRequest requete, Func<T> parDefaut) where T : class =>
        string.IsNullOrWhiteSpace(requete.PayloadJson)
            ? parDefaut()
            : JsonSerializer.Deserialize<T>(requete.PayloadJson, WireJson.Options) ?? parDefaut();

    /// <summary>
    /// Bornes de période côté API : par défaut du 1er du mois en cours
    /// à aujourd'hui.
    /// </summary>
    public static (DateTime Du, DateTime Au) Periode(DateOnly? du, DateOnly? au)
    {
        var aujourdHui = DateTime.Today;
        // Both bounds are truncated to midnight; the default range runs from the first of the
        // current month to today.
        var duLocal = (du?.ToDateTime(TimeOnly.MinValue)
            ?? new DateTime(aujourdHui.Year, aujourdHui.Month, 1)).Date;
        var auLocal = (au?.ToDateTime(TimeOnly.MinValue) ?? aujourdHui).Date;
        return (duLocal, auLocal);
    }

    /// <summary>
    /// Encodes a date as yyyyMMdd, e.g. 2024-12-31 gives 20241231, so keys sort in date order.
    /// </summary>
    public static int DateKey(DateTime d) => d.Year * 10000 + d.Month * 100 + d.Day;

    /// <summary>
    /// Exécute une requête de statistiques en repli gracieux : en cas d'erreur,
    /// renvoie <paramref name="repli"/> plutôt que de faire échouer toute la
    /// réponse.
    /// </summary>
    public static async Task<T> Sur<T>(Func<Task<T>> f, T repli)
    {
        // Every exception, cancellation included, is turned into the fallback value.
        try { return await f(); }
        catch { return repli; }
    }
}
