using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using DalvoNo.Core.Abstractions;
using DalvoNo.Infrastructure;
using DalvoNo.Models;
using DalvoNo.Models.SyncMirror;
using Sync.Library.Interfaces;
using Sync.Library.Models;
using Sync.Library.Services;

namespace DalvoNo.Modules.Sync;

public class SyncCoordinator : ISyncCoordinator
{
    private readonly IForeignKeyCacheService? _foreignKeyCache;
    private readonly ProduitMergeApplier _fusions;
    private IServiceProvider? _hostProvider;

    public SyncCoordinator(IForeignKeyCacheService? foreignKeyCache, ProduitMergeApplier fusions)
    {
        _foreignKeyCache = foreignKeyCache;
        _fusions = fusions;
    }

    // Types du catalogue, référencés avant référençants : le moteur ne tire pas les parents d'une ligne, il la reporte.
    private static readonly Type[] TypesCatalogue =
    [
        typeof(Fabricant), typeof(Forme), typeof(Categorie), typeof(AttributDefinition), typeof(CategorieAttribut),
        typeof(Substance), typeof(ParapharmacieSubstance), typeof(DCI), typeof(DCIInteraction), typeof(NomMarque),
        typeof(ProduitSet), typeof(SPMedicament), typeof(ParapharmacieSet), typeof(IngredientPreparationSet),
        typeof(ParapharmacieAttributValeur), typeof(ProduitImage), typeof(FournisseurSet), typeof(ProduitMergeSet),
    ];

    /// <summary>
    /// Rattache le coordinateur à l'hôte de synchronisation, dont le service périodique tire alors le catalogue ;
    /// les fusions qu'un cycle périodique tire s'appliquent comme après SyncNowAsync.
    /// </summary>
    public void Attach(IServiceProvider hostProvider)
    {
        _hostProvider = hostProvider;
        var periodique = hostProvider.GetServices<IHostedService>().OfType<SyncBackgroundService>().Single();
        foreach (var type in TypesCatalogue)
            typeof(SyncBackgroundService).GetMethod(nameof(SyncBackgroundService.RegisterEntityType))!.MakeGenericMethod(type).Invoke(periodique, null);
        hostProvider.GetRequiredService<ISyncProgressReporter>().ProgressChanged += (_, p) =>
        {
            if (!p.IsManual && p.Phase == SyncPhase.EntityCompleted && p.Success && p.EntityType == nameof(ProduitMergeSet))
                TacheDetachee.Lancer(_fusions.ApplyPendingAsync, "fusions de produits");
        };
    }

    public bool IsReady => _hostProvider != null;

    /// <summary>
    /// An empty dictionary means nothing ran: either Attach has not been called or no types were
    /// given. It does not mean every sync failed.
    /// </summary>
    public async Task<IReadOnlyDictionary<Type, bool>> SyncNowAsync(params Type[] entityTypes)
    {
        if (_hostProvider == null || entityTypes == null || entityTypes.Length == 0)
            return new Dictionary<Type, bool>();

        // Nouveau scope = nouveau contexte + nouveau SyncManager : celui de l'UI n'est pas touché.
        using var scope = _hostProvider.CreateScope();
        var sync = scope.ServiceProvider.GetRequiredService<SyncManager>();
        // Resolves the base DbContext type from the scope, so the host must register its context
        // under that type.
        var db = scope.ServiceProvider.GetRequiredService<Microsoft.EntityFrameworkCore.DbContext>();

        var results = await sync.SyncMultipleAsync(db, entityTypes);

        // Invalide les caches des tables synchronisées avec succès.
        foreach (var key in results.Where(kv => kv.Value.Success).Select(kv => kv.Key))
            _foreignKeyCache?.Invalidate(key);

        // Fusions de produits tirées : chacune s'applique (lots du doublon rattachés au produit gardé).
        if (results.TryGetValue(typeof(ProduitMergeSet), out var fusions) && fusions.Success)
            await _fusions.ApplyPendingAsync();

        // Keeps only the success flag per type; any other detail in the sync results is dropped
        // here.
        return results.ToDictionary(kv => kv.Key, kv => kv.Value.Success);
    }
}
