/*
 * Two-level search for the stock lines of a depot. Level one lists products by commercial name,
 * and choosing a product loads its entry lines. Typed text is read instead as a bulk barcode, a
 * plain barcode or a price. Every repository query is filtered by DepotSetId, which must be set
 * before searching.
 */
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.Utils;
using DalvoNo.Models;
using DalvoNo.Modules.Lots;
using System.Collections.Generic;
using System.Threading.Tasks;
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Modules.Stock.LigneEntrees
{
    /// <summary>
    /// Recherche multi-niveaux de lignes d'entrée → <see cref="LigneStockDto"/>.
    /// NIVEAU 1 : produit (TL1), NIVEAU 2 : résultats DTO de la ligne (TL2).
    /// </summary>
    public class LigneEntreeMultiLevelSearchViewModel : LotSearchViewModelBase
    {
        private readonly LigneEntreeRepository _ligneEntreeRepository;

        public int DepotSetId { get; set; }

        public LigneEntreeMultiLevelSearchViewModel(
            LigneEntreeRepository ligneEntreeRepository,
            IForeignKeyCacheService foreignKeyCacheService)
        {
            _ligneEntreeRepository = ligneEntreeRepository;
            // Products are keyed by Guid and labelled by NomCommercial.
            fkLoaderGuid = ForeignKeyLoaderFactory.CreateFromSource<ProduitSet, System.Guid>(
           foreignKeyCacheService,
           p => p.NomCommercial,
           null);

            // Not awaited: the product list fills Level1Items when IsLoaded changes, which may
            // come after construction. The handler is subscribed first, because a list already
            // cached finishes loading before EnsureLoadedAsync returns.
            fkLoaderGuid.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(fkLoaderGuid.IsLoaded))
                    Level1Items = fkLoaderGuid.Collection;
            };
            fkLoaderGuid.EnsureLoadedAsync();
        }

        protected override async Task<IEnumerable<LigneStockDto>?> GetTL2FromInput(string input)
        {
            IEnumerable<LigneStockDto>? items = null;
            // The input is upper-cased before any check, so letters in a barcode are matched in
            // upper case.
            input = input?.ToUpperInvariant();

            // Code-barres vrac.
            if (input != null && Modules.Produits.Lots.CodeBarreVrac.TryParse(input, out var baseVrac))
                return await _ligneEntreeRepository.GetLigneEntreeDtoByCodeBarreAsync(baseVrac, DepotSetId);

            if (input != null && Rules.IsCodeBarre(input))
            {
                items = await _ligneEntreeRepository.GetLigneEntreeDtoByCodeBarreAsync(input, DepotSetId);
            }
            else if (input != null && Rules.IsPrix(input))
            {
                // decimal.Parse uses the current culture, so the decimal separator in the price
                // follows it.
                items = await _ligneEntreeRepository.GetLigneEntreeDtoByPrixAsync(decimal.Parse(input), DepotSetId);
            }
            // Null input, or text that is neither a barcode nor a price, returns null.
            return items;
        }

        protected override async Task<IEnumerable<LigneStockDto>?> GetTL2FromTL1(ForeignKeyEntity<System.Guid> produit)
        {
            // Only this product path can include lots with no stock, through InclureLotsSansStock.
            return await _ligneEntreeRepository.GetLigneEntreeDtoByProduitAsync(produit, DepotSetId, InclureLotsSansStock);
        }

        public bool InclureLotsSansStock { get; set; }

        protected override async Task RefreshTL1Action(object obj = null)
        {

        }

    }

}
