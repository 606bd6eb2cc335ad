/*
 * Attaches an entity graph to a context and sets each entity's state from its key. The root and
 * collection items become Added or Modified, and reference navigations stay Unchanged.
 */
using Microsoft.EntityFrameworkCore;
 
using System;
using System.Linq;

namespace DalvoNo.Modules.Core;

public static class EfGraphUpdater
{
    public static void UpdateGraph<TEntity>(DbContext context, TEntity root) where TEntity : class
    {
        context.ChangeTracker.TrackGraph(root, node =>
        {
            var entry = node.Entry;
            // Only the first key property is read, and the null-forgiving operator expects every
            // entity type to have a primary key.
            var key = entry.Metadata.FindPrimaryKey()!.Properties.First();
            // A key equal to its type's default counts as new: an int key of 0 or Guid.Empty gives
            // Added, while a key of 5 gives Modified.
            bool isNew = entry.Property(key.Name).CurrentValue == null
                         || entry.Property(key.Name).CurrentValue!
                              .Equals(GetDefault(key.ClrType));

            if (node.SourceEntry == null)
            {
                // racine
                entry.State = isNew ? EntityState.Added : EntityState.Modified;
                return;
            }

            // enfant
            if (node.InboundNavigation!.IsCollection)
            {
                // collection : Added si nouveau, sinon Modified
                entry.State = isNew ? EntityState.Added : EntityState.Modified;
            }
            else
            {
                // navigation simple déjà attachée : inchangée, l'EF utilisera la FK
                entry.State = EntityState.Unchanged;
            }
        });
    }

    private static object? GetDefault(Type type) =>
        type.IsValueType ? Activator.CreateInstance(type) : null;
}
