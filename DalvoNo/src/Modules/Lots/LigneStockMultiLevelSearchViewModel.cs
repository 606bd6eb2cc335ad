using DalvoNo.Core.Abstractions;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.Searching;
using DalvoNo.Core.Utils;
using DalvoNo.Models;
using DalvoNo.Models.SyncMirror;
using DalvoNo.Modules.Configurations.Depots;
using DalvoNo.Modules.Fabricants;
using DalvoNo.Modules.Produits.Lots;
using DalvoNo.Modules.Stock.LigneEntrees;
using System.Windows;

namespace DalvoNo.Modules.Lots;

/// <summary>
/// VM de recherche pour <see cref="LigneStock"/> — variante STOCK.
/// Couvre le cas « produit scanné » aussi bien que le cas « lot scanné » :
/// la sélection d'un produit alimente L2 avec <b>ses</b> lignes-stock
/// (multi-lot si applicable).
/// </summary>
public class LigneStockMultiLevelSearchViewModel : LotSearchViewModelBase
{
    /// <summary>
    /// Callback d'annotation progressif appelé après <see cref="GetTL2FromTL1"/>.
    /// </summary>
    public Func<IReadOnlyList<LigneStockDto>, CancellationToken, Task>? AnnotateurLots { get; set; }

    private CancellationTokenSource? _annotationCts;

    private void LancerAnnotation(IEnumerable<LigneStockDto> items)
    {
        var annotateur = AnnotateurLots;
        if (annotateur is null || items is null) return;
        _annotationCts?.Cancel();
        // Cancelling the previous source stops an annotation still running for an earlier product,
        // so only the latest selection keeps being annotated.
        var cts = _annotationCts = new CancellationTokenSource();
        // The list is copied once so the background annotator never enumerates the caller's
        // sequence while it changes.
        var snapshot = items.ToList();
        // An empty result starts no task, but the earlier run has already been cancelled above.
        if (snapshot.Count == 0) return;
        // The task is not awaited, so the lines are returned at once and annotations arrive as
        // they complete.
        _ = Task.Run(async () =>
        {
            try { await annotateur(snapshot, cts.Token); }
            catch { /* best-effort */ }
        });
    }
    public event EventHandler<Preparation>? PreparationBarcodeScanned;

    private readonly StockRepository _stockRepository;



    public LigneStockMultiLevelSearchViewModel(StockRepository stockRepository, IForeignKeyCacheService foreignKeyCacheService)
    {
        _stockRepository = stockRepository;

        fkLoaderGuid = ForeignKeyLoaderFactory
        .CreateActiveFromSource<ProduitSet, Guid>(
            foreignKeyCacheService,
            valueExpression: p => p.NomCommercial);

        // Loading is not awaited; level one is filled only when IsLoaded changes, so the list
        // stays empty until then. The handler is subscribed first, because a list already cached
        // finishes loading before EnsureLoadedAsync returns.
        fkLoaderGuid.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(fkLoaderGuid.IsLoaded))
                Level1Items = fkLoaderGuid.Collection;
        };
        _ = fkLoaderGuid.EnsureLoadedAsync();
    }



    /// <summary>
    /// Saisie libre dans L2 :
    /// <list type="bullet">
    ///   <item>Code à barre vrac</item>
    ///   <item>Code à barre (EAN/CUA)</item>
    ///   <item>Prix</item>
    /// </list>
    /// </summary>
    protected override async Task<IEnumerable<LigneStockDto>?> GetTL2FromInput(string input)
    {
        IEnumerable<LigneStockDto>? stockItems = null;
        // Input is upper-cased before any parsing, so bulk codes and barcodes match whatever case
        // was typed.
        input = input?.ToUpperInvariant()!;
        // Bulk barcodes are tried first, and a match returns at once, so it is never read as a
        // plain barcode or a price.
        if (CodeBarreVrac.TryParse(input, out var codebarre))
        {
            stockItems = await _stockRepository.GetLigneEntreeDtoByCodeBarreAsync(codebarre, DepotsCache.PrincipalId);
            foreach (var item in stockItems)
            {
                item.ScannedAsVrac = true;
            }

            return stockItems;
        }
        // Once the input passes the barcode rule, that branch always returns, so a numeric barcode
        // is never searched as a price.
        if (input is not null )
        {
            codebarre = input;
            if (Rules.IsCodeBarre(codebarre))
            {
                stockItems = await _stockRepository.GetLigneEntreeDtoByCodeBarreAsync(codebarre, DepotsCache.PrincipalId);

            // With no stock line for the barcode, it may belong to a preparation, which is
            // reported by event instead of being listed.
            if (!stockItems.Any())
            {
                // Code-barres internes des préparations : on route via
                // le code-barres de la préparation.
                var prep = await _stockRepository.GetPreparationByCodeBarreAsync(codebarre);
                if (prep is not null)
                {
                    // The event is raised on the UI thread because the search continues on a
                    // background thread after awaits.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        PreparationBarcodeScanned?.Invoke(this, prep);
                    });
                    // An empty list, not null, is returned so the preparation is not also treated
                    // as an unmatched search.
                    return [];
                }
            }

                return stockItems;
        }
        }
        // The price is parsed with the current culture, so the decimal separator must agree with
        // the one accepted by the price rule.
        if (input is not null && Rules.IsPrix(input))
        {
            // Recherche des produits dont le PU TTC est identique au montant saisi.
            decimal price = decimal.Parse(input);
            stockItems = await _stockRepository.GetLigneEntreeDtoByPrixAsync(price, DepotsCache.PrincipalId);
            foreach (var item in stockItems)
            {
                item.SaisieManuelle = true;
            }
        }


        // Null means no rule matched the input, which differs from a search that found nothing.
        return stockItems;
    }

    /// <summary>
    /// Produit sélectionné — on charge ses lignes-stock actives via
    /// le repository.
    /// </summary>
    protected override async Task<IEnumerable<LigneStockDto>?> GetTL2FromTL1(ForeignKeyEntity<Guid> produit)
    {
        var items = await _stockRepository.GetLigneEntreeDtoByProduitAsync(produit, DepotsCache.PrincipalId);
        foreach (var item in items)
        {
            item.SaisieManuelle = true;
        }

        // On lance l'annotation progressive.
        LancerAnnotation(items);
        return items;
    }

    /// <summary>
    /// Left empty because the product list is refreshed by the loader's IsLoaded notification.
    /// </summary>
    protected override async Task RefreshTL1Action(object? obj = null)
    {
    }
}
