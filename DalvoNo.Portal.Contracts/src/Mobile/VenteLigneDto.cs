using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

// ---- Lignes -----------------------------------------------------------------

public record VenteLigneDto(
    long Id,
    string? Produit,
    string? CodeBarre,
    string? Lot,
    DateOnly? Expiration,
    decimal Qte,
    decimal PrixVente,
    decimal Remise,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TotalVente,
    RejetLigneDto? Rejet = null);
