using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Détail d'une ligne de vente rejetée.
/// </summary>
public record RejetLigneDto(
    decimal QteRejetee,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal? MtRejete,
    string MotifRejet,
    bool EstCorrige,
    decimal QteRendue,
    decimal QteAPayer,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal? MtAEncaisserSuiteRejet);
