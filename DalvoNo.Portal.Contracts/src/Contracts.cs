/*
 * Declares response and version-note records, interprets free-text plan feature values as
 * exclusion flags, monthly quotas, history floor dates and tier checks, and builds the shared JSON
 * options. Exclusion is checked before any quota or tier logic, so an excluded value never reaches
 * parsing or ranking.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts;

public record RegisterPosteResponse(
    Guid PosteId,
    string Statut,
    LicenceDto Licence,
    GeminiConfigDto Gemini,
    string Message,
    SyncConfigDto? Sync = null);

public record VersionInfo(
    string LatestVersion,
    IReadOnlyList<NoteVersion> Notes);

public record NoteVersion(
    string Version,
    DateTime Date,
    string ContenuMarkdown);

/// <summary>Interprétation canonique des valeurs de <c>PlanFeature</c> (exclusions comprises).</summary>
public static class PlanFeatureParsing
{
    /// <summary>
    /// Only the two period keywords give a floor, three or twelve months before aujourdHui; null or
    /// any other value yields null.
    /// </summary>
    public static DateOnly? DatePlancherHistorique(string? valeur, DateOnly aujourdHui) => valeur?.Trim().ToLowerInvariant() switch
    {
        "3-mois" => aujourdHui.AddMonths(-3),
        "12-mois" => aujourdHui.AddMonths(-12),
        _ => null,
    };

    private static readonly string[] EchelleMobileWeb = { "base", "etendu", "toutes" };
    private static readonly string[] EchelleCentrale = { "decouverte", "active", "illimitee" };
    private static readonly string[] ValeursExclusion = { "aucun", "aucune", "non", "exclu", "exclue", "0", "false" };

    public static bool EstExclu(string? valeur)
        => !string.IsNullOrWhiteSpace(valeur) && Array.Exists(ValeursExclusion, v => v.Equals(valeur.Trim(), StringComparison.OrdinalIgnoreCase));

    public static bool Inclut(string? valeur) => !EstExclu(valeur);

    /// <summary>
    /// Blank or "illimite" gives null, an excluded value gives 0, and text from the first slash on
    /// is dropped, so "50/mois" gives 50; negative or unparsable numbers also give null.
    /// </summary>
    public static int? QuotaMensuel(string? valeur)
    {
        if (string.IsNullOrWhiteSpace(valeur)) return null;
        if (EstExclu(valeur)) return 0;
        var v = valeur.Trim();
        if (v.Equals("illimite", StringComparison.OrdinalIgnoreCase)) return null;
        var slash = v.IndexOf('/');
        if (slash > 0) v = v[..slash];
        return int.TryParse(v.Trim(), out var n) && n >= 0 ? n : null;
    }

    public static bool MobileWebAuMoins(string? valeur, string requis)
        => !EstExclu(valeur) && AuMoins(valeur, requis, EchelleMobileWeb);

    public static bool CentraleAuMoins(string? valeur, string requis)
        => !EstExclu(valeur) && AuMoins(valeur, requis, EchelleCentrale);

    /// <summary>
    /// Scales run lowest to highest; a blank valeur or an unknown requis passes, so "etendu" fails
    /// only against "toutes" (index 1 &lt; 2).
    /// </summary>
    private static bool AuMoins(string? valeur, string requis, string[] echelle)
    {
        var i = Array.FindIndex(echelle, e => e.Equals(valeur?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (i < 0) return true; // valeur hors échelle connue : ne pas bloquer
        var r = Array.FindIndex(echelle, e => e.Equals(requis, StringComparison.OrdinalIgnoreCase));
        return r < 0 || i >= r;
    }
}

public static class WireJson
{
    /// <summary>
    /// Web defaults plus enums written as names; each call returns a new instance, while Options
    /// shares one.
    /// </summary>
    public static JsonSerializerOptions Creer() => new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public static JsonSerializerOptions Options { get; } = Creer();
}
