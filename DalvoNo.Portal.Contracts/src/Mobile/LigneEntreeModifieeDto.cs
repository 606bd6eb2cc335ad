/*
 * Result of an entry line edit: prices, bulk flag and product-changed flag.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record LigneEntreeModifieeDto(
    int LigneEntreeId,
    string NomCommercial,
    decimal PrixVente,
    bool IsVrac,
    decimal PrixVrac,
    bool ProduitChange);
