using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Une ligne du journal des achats clients.</summary>
public record AchatClientJournalDto(
    int Id,
    DateTime DateEntree,
    string? Client,
    string? Employe,
    // Total net du ticket — absent du JSON lorsqu'il est null.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal? TotalNet,
    int NbLignes);
