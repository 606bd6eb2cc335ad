/*
 * Request and row records for a paged, filtered purchase journal, serialized with
 * System.Text.Json. Null totals are dropped from written JSON.
 */
using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Every filter defaults to null; paging starts at page 1 with the shared journal default size.
/// </summary>
public record AchatsListRequest(
    CategorieAchat? Categorie = null,
    DateOnly? Du = null,
    DateOnly? Au = null,
    string? Recherche = null,
    int Page = 1,
    int TaillePage = JournalConventions.TaillePageDefaut,
    string? CriteresJson = null);

/// <summary>
/// With WhenWritingNull, a null total is left out of the JSON rather than written as null.
/// </summary>
public record AchatJournalDto(
    int Id,
    DateTime Date,
    CategorieAchat Categorie,
    string Numero,
    string Fournisseur,
    string Employe,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TotalHt,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TotalTtc,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TotalRemise,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TotalNet);
