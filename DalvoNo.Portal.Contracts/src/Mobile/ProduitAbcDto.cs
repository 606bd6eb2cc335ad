/*
 * Immutable per-product record with decimal revenue and margin, a text class, and double shares.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record ProduitAbcDto(
    string Produit,
    string Categorie,
    decimal CA,
    decimal Marge,
    string Classe,
    double CumulPct,
    double Part);
