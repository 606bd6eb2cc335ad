/*
 * Defines a request record that carries just one product Guid.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record ProduitSurvolRequest(Guid ProduitId);
