/*
 * Drives a two-level search over stock entry lines for returns. Level one lists products from a
 * cached foreign-key loader. Level two asks the repository for lines, either for a chosen product
 * or from typed input read as a bulk barcode, a plain barcode or a price.
 */
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.Searching;
using DalvoNo.Core.Utils;
using DalvoNo.Modules.Produits.Lots;

namespace DalvoNo.Modules.Stock.LigneEntrees;

public class LigneEntreeRetourMultiLevelSearchViewModel : MultiLevelSearchViewModel<ForeignKeyEntity<Guid>, LigneStockDto>
{
    private readonly LigneEntreeRepository _ligneEntreeRepository;

    public LigneEntreeRetourMultiLevelSearchViewModel(LigneEntreeRepository ligneEntreeRepository, IForeignKeyCacheService foreignKeyCacheService)
    {
        _ligneEntreeRepository = ligneEntreeRepository;

        // Products are keyed by Guid and shown by their NomCommercial text.
        fkLoaderGuid = ForeignKeyLoaderFactory.CreateFromSource<DalvoNo.Models.ProduitSet, Guid>(
            foreignKeyCacheService,
            p => p.NomCommercial
        );

        // Loading is started without awaiting; Level1Items is filled only by this handler when
        // IsLoaded changes. It is subscribed first, because a list already cached finishes
        // loading before EnsureLoadedAsync returns.
        fkLoaderGuid.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(fkLoaderGuid.IsLoaded))
            {
                Level1Items = fkLoaderGuid.Collection;
            }

        };
        _ = fkLoaderGuid.EnsureLoadedAsync();
    }

    protected override async Task<IEnumerable<LigneStockDto>?> GetTL2FromInput(string? input)
    {
        var result = default(IEnumerable<LigneStockDto>?);

        // The input is upper-cased once, so every test and query below sees the same form; for
        // example "ab12" becomes "AB12".
        input = input?.ToUpperInvariant();

        // A bulk barcode is tried first. Its rows are flagged ScannedAsVrac and returned at once,
        // so the plain barcode and price checks are skipped.
        if (CodeBarreVrac.TryParse(input, out var codeBarre))
        {
            result = await _ligneEntreeRepository.GetLigneEntreeDtoRetourByCodeBarreAsync(codeBarre!);
            foreach (var item in result)
            {
                item.ScannedAsVrac = true;
            }
            return result;
        }

        if ((input is not null) && Rules.IsCodeBarre(input))
        {
            result = await _ligneEntreeRepository.GetLigneEntreeDtoRetourByCodeBarreAsync(input);
        }
        else if ((input is not null) && Rules.IsPrix(input))
        {
            // decimal.Parse uses the current culture, so that culture decides which decimal
            // separator is accepted.
            result = await _ligneEntreeRepository.GetLigneEntreeDtoRetourByPrixAsync(decimal.Parse(input));
        }

        // Stays null when no branch matched.
        return result;
    }

    protected override async Task<IEnumerable<LigneStockDto>> GetTL2FromTL1(ForeignKeyEntity<Guid> produit)
    {
        return await _ligneEntreeRepository.GetLigneEntreeDtoRetourByProduitAsync(produit);
    }

    /// <summary>
    /// Nothing to refresh here, because Level1Items is set only by the loader handler in the
    /// constructor.
    /// </summary>
    protected override async Task RefreshTL1Action(object? obj = null)
    {

    }

}
