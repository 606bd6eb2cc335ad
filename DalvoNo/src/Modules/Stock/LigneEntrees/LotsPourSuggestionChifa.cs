/*
 * Lookup tables linking entry-line ids to product ids, and product ids to their LigneEntreeSet
 * lots.
 */
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.LigneEntrees;

public sealed record LotsPourSuggestionChifa(
    Dictionary<int, Guid> ProduitParLigneEntree,      // ligneEntreeId → produitId
    Dictionary<Guid, List<LigneEntreeSet>> LotsParProduit  // produitId → lots
)
{
    /// <summary>
    /// Shared empty instance whose dictionaries are mutable and seen by every user of Vide.
    /// </summary>
    public static readonly LotsPourSuggestionChifa Vide = new(new(), new());
}
