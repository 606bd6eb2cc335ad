/*
 * Immutable ranked product record; units are decimal, so fractional quantities fit.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record ProduitPerfDto(
    int Rang,
    string Produit,
    decimal CA,
    decimal Marge,
    decimal Unites);
