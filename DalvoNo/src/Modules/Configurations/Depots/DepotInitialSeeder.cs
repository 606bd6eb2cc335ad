using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Configurations.Depots;

/// <summary>
/// Garantit l'existence d'un dépôt par défaut dans un catalogue neuf.
/// </summary>
public sealed class DepotInitialSeeder
{
    public const string DepotParDefaut = "Pharmacie";

    private readonly Func<DbContext> _contextFactory;

    public DepotInitialSeeder(Func<DbContext> contextFactory) => _contextFactory = contextFactory;

    /// <summary>
    /// Insère un dépôt « Pharmacie » seulement si la table est vide : un
    /// catalogue qui contient un dépôt n'est jamais modifié. Le dépôt amorcé
    /// est principal.
    /// </summary>
    public async Task SeedAsync()
    {
        using var db = _contextFactory();
        // Checking for any row first keeps the seeder idempotent, so it can run at every start
        // without adding a second default depot.
        if (await db.Set<DepotSet>().AnyAsync())
            return;

        // The seeded depot is both active and principal, so a new catalogue already satisfies the
        // single-principal rule.
        db.Set<DepotSet>().Add(new DepotSet
        {
            Designation = DepotParDefaut,
            Actif = true,
            IsPrincipale = true,
        });

        // Nothing is written when the table already holds a depot, so the early return ends the
        // method without a save.
        await db.SaveChangesAsync();
    }
}
