/*
 * Request body naming one missing-product entry and whether it is ordered.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record MarquerProduitManquantRequest(int ProduitManquantId, bool EstCommande);
