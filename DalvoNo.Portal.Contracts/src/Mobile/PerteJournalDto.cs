using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Un mouvement de sortie qui n'est ni une vente ni un suivi (périmés, pertes).
/// </summary>
public record PerteJournalDto(
    int Id,
    DateTime Date,
    string? Employe,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TotalSortie,
    string? Observation,
    int NbLignes);
