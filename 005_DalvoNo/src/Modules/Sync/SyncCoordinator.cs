using Microsoft.Extensions.DependencyInjection;
using DalvoNo.Core.Abstractions;
using DalvoNo.Models;
using Sync.Library.Interfaces;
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

    public void Attach(IServiceProvider hostProvider) => _hostProvider = hostProvider;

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
