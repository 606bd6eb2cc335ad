/*
 * Request and reply records for a product search by text; Max defaults to 30 when left out.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record FactureProduitsRequest(string Texte, int Max = 30);

public record FactureProduitsDto(IReadOnlyList<ProduitCandidatDto> Produits);
