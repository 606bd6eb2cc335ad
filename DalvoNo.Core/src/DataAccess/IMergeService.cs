/*
 * Contract merging entities of type TEntity, given one survivor key and a set of victim keys, and
 * reporting a MergeResult.
 */
namespace DalvoNo.Core.DataAccess;

public interface IMergeService
{
    Task<MergeResult> MergeAsync<TEntity, TKey>(
        TKey survivorId,
        IEnumerable<TKey> victimIds)
        where TEntity : class
        where TKey : IEquatable<TKey>;
}
