/*
 * Positional record bundling one product's decimal figures with three read-only lists of related
 * records; the five trailing parameters are optional, so callers may leave them null or zero.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record ProduitCentraleDetailDto(
    Guid ProduitId,
    string Nom,
    decimal Qte,
    decimal Rotation,
    decimal Jours,
    decimal Suggere,
    decimal PrixAchat,
    string DciLabel,
    string EquivalentsKind,
    decimal QteStockDci,
    decimal RotationDciMensuelle,
    IReadOnlyList<EquivalentDto> Equivalents,
    IReadOnlyList<AchatHistoDto> Historique,
    IReadOnlyList<RotationSaisonDto> Saisonniere,
    string? CodeDci = null,
    string? PrincepsLabel = null,
    int NbEquivalents = 0,
    int NbEquivalentsEnStock = 0,
    int NbEquivalentsMasques = 0);
