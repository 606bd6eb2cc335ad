namespace DalvoNo.Modules.Sync;

/// <summary>
/// Synchronisation à la demande, telle que l'appellent les écrans (soumission photo de
/// parapharmacie) : prête une fois le host de synchronisation attaché, puis synchronise les
/// types d'entités demandés et rend le succès de chacun.
/// </summary>
public interface ISyncCoordinator
{
    bool IsReady { get; }

    Task<IReadOnlyDictionary<Type, bool>> SyncNowAsync(params Type[] entityTypes);
}
