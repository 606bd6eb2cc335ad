/*
 * Checks that the migrations match the EF model and that each entity table can be queried. Every
 * root entity type is read once through DbContext.Set, and failures are collected so that a single
 * assertion lists them all.
 */
using DalvoNo.Models;
using Microsoft.EntityFrameworkCore;

namespace Data.Tests;

[Collection("base")]
public class SchemaTests
{
    public SchemaTests(BaseDeTest _) { }

    [Fact]
    public void La_chaine_de_migrations_donne_un_schema_ou_chaque_entite_se_relit()
    {
        using var db = new AppDbContext();
        // No migration waits to be applied, and the model has no changes that lack a migration.
        Assert.Empty(db.Database.GetPendingMigrations());
        Assert.False(db.Database.HasPendingModelChanges());
        var echecs = new List<string>();
        // The parameterless generic Set method, made generic at runtime for each entity type.
        var set = typeof(DbContext).GetMethod(nameof(DbContext.Set), Type.EmptyTypes)!;
        // Derived types are read through their root's query. Owned and shared-type entities are
        // skipped because they have no query of their own through Set.
        foreach (var type in db.Model.GetEntityTypes().Where(t => t.BaseType == null && !t.IsOwned() && !t.HasSharedClrType))
        {
            try
            {
                var query = (IQueryable<object>)set.MakeGenericMethod(type.ClrType).Invoke(db, null)!;
                // Take(1) still sends a SELECT that names every mapped column, so a missing or
                // mistyped column fails here.
                query.Take(1).ToList();
            }
            catch (Exception e)
            {
                // The inner exception holds the database's message when there is one.
                echecs.Add(type.ClrType.Name + ": " + (e.InnerException ?? e).Message);
            }
        }
        Assert.True(echecs.Count == 0, string.Join("\n", echecs));
    }
}
