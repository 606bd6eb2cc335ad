/*
 * Fills order lines with the bonus last recorded for each product on supplier entries, and stores
 * per-product packing settings and per-supplier order minimums. The bonus lookup works on a
 * context the caller supplies and reads without tracking. Each setter opens and disposes its own
 * context from _dbContextFactory, loads at most one row by key, then adds, updates or removes it
 * and saves once. Neither setter reaches the database when given an empty Guid.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

public partial class CommandeRepository : Repository<CommandeSet, Guid>
{
    /// <summary>Dernier bonus d'entrée saisi par produit (concatène tous les fournisseurs).</summary>
    public static async Task ApplyDernierEntreeBonusesAsync(
        IReadOnlyList<LigneCommandeSet> lignes, DbContext context, CancellationToken ct)
    {
        // With no lines, the method returns before any query, so nothing is read.
        if (lignes.Count == 0)
            return;

        // A product repeated across lines only repeats an id in the Contains list, and every such
        // line later gets the same bonus.
        var ids = lignes.Select(l => l.ProduitId).ToList();

        // Dernière entrée par produit, concatène les fournisseurs, tie-break Id.
        var rows = await context.Set<LigneEntreeSet>()
            .AsNoTracking()
            .Where(le => ids.Contains(le.ProduitId) && le.Entree is EntreeFournisseurSet)
            .Select(le => new
            {
                le.ProduitId,
                DateEntree = le.Entree!.DateEntree,
                le.Id,
                le.TypeBonus,
                le.ValeurBonus,
            })
            .ToListAsync(ct);

        // The latest entry is chosen in memory over all matching rows; for two entries on the same
        // date, the one with the greater Id wins.
        var last = rows
            .GroupBy(r => r.ProduitId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(r => r.DateEntree).ThenByDescending(r => r.Id).First());

        foreach (var l in lignes)
        {
            // A product never received on a supplier entry keeps whatever bonus values the line
            // already held.
            if (!last.TryGetValue(l.ProduitId, out var previous))
                continue;

            l.DernierTypeBonus = previous.TypeBonus;
            l.DernierValeurBonus = previous.ValeurBonus;
        }
    }

    /// <summary>
    /// Enregistre le colisage du produit (colis, non-substituable, stock minimum et couverture en
    /// jours). Les valeurs neutres — substituable, colisage à 1 unité, ni stock minimum ni
    /// couverture — reviennent à l'absence d'enregistrement.
    /// </summary>
    public async Task SetColisageAsync(
        Guid produitId, int colis, bool nonSubstituable, int stockMinimum, int couvertureJours)
    {
        if (produitId == Guid.Empty)
            return;

        using var context = _dbContextFactory();

        var colisage = await context.Set<ColisageProduitSet>().FirstOrDefaultAsync(c => c.ProduitId == produitId);

        // Colis of 0 or below counts as neutral, like 1; so colis 0 with everything else off
        // deletes the row, but colis 0 with stockMinimum 5 stores Colis 0.
        if (colis <= 1 && !nonSubstituable && stockMinimum <= 0 && couvertureJours <= 0)
        {
            // If there is no row to delete, nothing is saved.
            if (colisage is not null)
            {
                context.Set<ColisageProduitSet>().Remove(colisage);
                await context.SaveChangesAsync();
            }

            return;
        }

        if (colisage is null)
        {
            colisage = new ColisageProduitSet { ProduitId = produitId };
            context.Set<ColisageProduitSet>().Add(colisage);
        }

        // Negative inputs are clamped to 0, so a stored row never holds a negative count.
        colisage.Colis = Math.Max(0, colis);
        colisage.NonSubstituable = nonSubstituable;
        colisage.StockMinimum = Math.Max(0, stockMinimum);
        colisage.CouvertureJours = Math.Max(0, couvertureJours);
        colisage.DateModification = DateTime.Now;

        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Enregistre le minimum de commande du fournisseur. Sans enregistrement existant, une valeur
    /// nulle ou négative n'en crée pas.
    /// </summary>
    public async Task SetFrancoAsync(Guid fournisseurId, decimal minimum)
    {
        if (fournisseurId == Guid.Empty)
            return;

        using var context = _dbContextFactory();

        var condition = await context.Set<ConditionGrossisteSet>()
            .FirstOrDefaultAsync(c => c.FournisseurId == fournisseurId);

        if (condition is null)
        {
            // When there is no row and the minimum is zero or negative, the method returns without
            // saving anything.
            if (minimum <= 0)
                return;

            context.Set<ConditionGrossisteSet>().Add(new ConditionGrossisteSet
            {
                FournisseurId = fournisseurId,
                MinimumCommande = minimum,
                DateModification = DateTime.Now,
            });
        }
        else
        {
            // Unlike colisage, an existing row is kept even when the minimum falls to zero or
            // below; for example, -50 stores 0.
            condition.MinimumCommande = Math.Max(0, minimum);
            condition.DateModification = DateTime.Now;
        }

        await context.SaveChangesAsync();
    }
}
