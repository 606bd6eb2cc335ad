/*
 * Checks two EntreeFournisseurRepository operations on supplier invoices seeded for each test:
 * applying a due date to a set of ticked ids, and counting the lots of an entry that are already
 * sold.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Stock.EntreesFournisseurs;

namespace Stock.Tests;

/// <summary>Supplier receipts — the due date set on receipts ticked in the journal.</summary>
public class EntreesFournisseursTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    private async Task<int[]> EntreesAsync(int nombre)
    {
        await using var ctx = db.Contexte();
        // The random six-character suffix gives each call its own supplier name.
        var fournisseur = new FournisseurSet { Id = Guid.NewGuid(), Nom = "GROSSISTE " + Guid.NewGuid().ToString("N")[..6], Actif = true };
        ctx.Add(fournisseur);
        // Receipt i is dated day i of the same month, so each receipt has a distinct number and
        // date.
        var entrees = Enumerable.Range(1, nombre)
            .Select(i => new EntreeFournisseurSet { FournisseurId = fournisseur.Id, Numero = $"F-{i}", DateEntree = new DateTime(2026, 3, i), TypeEntree = TypeEntree.Facture })
            .ToList();
        ctx.AddRange(entrees);
        await ctx.SaveChangesAsync();
        return entrees.Select(e => e.Id).ToArray();
    }

    [Fact]
    public async Task L_echeance_s_applique_aux_factures_cochees_et_compte_celles_changees()
    {
        var ids = await EntreesAsync(3);
        var repo = new EntreeFournisseurRepository(db.Fabrique);
        var echeance = new DateTime(2026, 5, 31);

        // The id list holds a duplicate of ids[1] and -1, which matches no receipt. Only two
        // distinct existing receipts change, so the count is 2 and ids[2] keeps a null due date.
        var modifiees = await repo.AppliquerEcheanceAsync([ids[0], ids[1], ids[1], -1], echeance);

        Assert.Equal(2, modifiees);
        await using var ctx = db.Contexte();
        var lues = await ctx.Set<EntreeFournisseurSet>().Where(e => ids.Contains(e.Id)).ToDictionaryAsync(e => e.Id, e => e.Echeance);
        Assert.Equal(echeance, lues[ids[0]]);
        Assert.Equal(echeance, lues[ids[1]]);
        Assert.Null(lues[ids[2]]);
    }

    [Fact]
    public async Task Une_entree_sans_vente_n_a_aucun_lot_deja_vendu()
    {
        var ids = await EntreesAsync(1);
        var repo = new EntreeFournisseurRepository(db.Fabrique);

        // A fresh receipt with no sales yields a zero count and no examples.
        var (nombre, exemples) = await repo.LotsDejaVendusAsync(ids[0]);

        Assert.Equal(0, nombre);
        Assert.Empty(exemples);
    }
}
