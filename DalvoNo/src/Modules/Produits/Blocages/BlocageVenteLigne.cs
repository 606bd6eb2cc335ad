/*
 * Sales block on a product or lot, deriving its level, state text, available quantity and blocked
 * flag from threshold and stock.
 */
namespace DalvoNo.Modules.Produits.Blocages;

public sealed record BlocageVenteLigne(
    int Id, bool SurLot, Guid ProduitId, string Produit,
    int? LigneEntreeId, string? CodeBarre, string? Lot,
    decimal? Seuil, decimal Stock, string Motif,
    DateTime CreeLe, DateTime? ModifieLe)
{
    public string Niveau => SurLot ? "Lot" : "Produit";

    public string Etat => RegleBlocageVente.Description(Seuil);

    /// <summary>
    /// Falls back to raw stock when the rule yields null.
    /// </summary>
    public decimal Disponible => RegleBlocageVente.Disponible(new BlocageVenteRegle(Id, Seuil, null), Stock) ?? Stock;

    /// <summary>
    /// Zero available also counts as blocked.
    /// </summary>
    public bool Bloque => Disponible <= 0;
}
