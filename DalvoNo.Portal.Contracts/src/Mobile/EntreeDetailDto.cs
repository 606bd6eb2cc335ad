using System.Text.Json.Serialization;
namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Detail d'une entree, avec l'en-tete enrichi (totaux, TVA, fournisseur,
/// echeance, observation) et les lignes completes.
/// </summary>
/// <remarks>
/// <para>Les 6 montants ci-dessous sont nullable ; une valeur absente est OMISE
/// du JSON au lieu d'etre serialisee a <c>null</c>.</para>
/// </remarks>
public record EntreeDetailDto(
    int Id,
    DateTime DateEntree,
    string TypeEntree,
    string Numero,
    string Fournisseur,
    string? Employe,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TotalHt,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TotalTva,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TotalTtc,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TotalRemise,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TotalNet,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TotalNetFacture,
    DateTime? Echeance,
    string? Observation,
    IReadOnlyList<EntreeLigneDto> Lignes,
    DateTime? DateCloture = null);
