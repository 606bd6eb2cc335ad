using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Echanges;

/// <summary>
/// Transfert de stock entrant reçu par la pharmacie via le canal d'échange.
/// </summary>
public record EchangeEntrantDto(
    Guid TransfertId,
    Guid ExpediteurPharmacieId,
    string? ExpediteurNom,
    string? Reference,
    DateTime DateDocument,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TotalNet,
    int NbLignes,
    string StatutLocal,
    DateTime RecuLe,
    IReadOnlyList<EchangeLigneTransfertDto> Lignes);
