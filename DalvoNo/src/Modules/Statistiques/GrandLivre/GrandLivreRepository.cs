/*
 * Builds a trial balance of fixed accounts from sales and purchase facts, cash operations and
 * third-party balances. The caller passes the period twice: as inclusive integer date keys for the
 * fact tables, and as a DateTime range with an exclusive end for cash operations. Each call opens
 * its own context and disposes it on return.
 */
using System;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses;

namespace DalvoNo.Modules.Statistiques.GrandLivre;

/// <summary>
/// Balance comptable mappee sur le plan SCF.
/// </summary>
public class GrandLivreRepository
{
    /// <summary>
    /// Invoked once per balance request, and that request owns and disposes the context it returns.
    /// </summary>
    private readonly Func<AppDbContext> _factory;

    public GrandLivreRepository(Func<AppDbContext> dbContextFactory)
    {
        _factory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
    }

    /// <summary>
    /// Example: day 5 of month 3 of year Y gives Y*10000 + 305.
    /// </summary>
    public static int DateKey(DateTime d) => d.Year * 10000 + d.Month * 100 + d.Day;

    /// <summary>
    /// Balance de la période : mouvements des faits de vente et d'achat (clés incluses) et des
    /// opérations de caisse [du ; auExclusif[, plus les soldes à date des tiers (411, 401).
    /// </summary>
    public async Task<(List<LigneBalance>, BalanceTotaux)> GetBalanceAsync(int duKey, int auKey, DateTime du, DateTime auExclusif)
    {
        // Each SumAsync is awaited before the next one starts, because a single context runs only
        // one query at a time.
        using var ctx = _factory();
        var ventes = ctx.FaitVentes.AsNoTracking().Where(f => f.DateKey >= duKey && f.DateKey <= auKey);
        var achats = ctx.FaitAchats.AsNoTracking().Where(f => f.DateKey >= duKey && f.DateKey <= auKey);
        var ops = ctx.Set<OperationCaisseSet>().AsNoTracking().Where(o => o.Date >= du && o.Date < auExclusif);
        var entrees = ops.Where(o => o.TypeOperationCaisse == TypeOperationCaisse.Entree);
        // Credit notes always subtract their absolute value, whatever sign is stored. The cash
        // debit leaves out the card part, which goes to 512 instead. The 411 and 401 rows sum only
        // positive balances and ignore the period.
        var lignes = new List<LigneBalance>
        {
            new() { Compte = "700", Libelle = "Ventes de marchandises", Credit = await ventes.SumAsync(f => f.MontantHt) },
            new() { Compte = "44571", Libelle = "TVA collectée", Credit = await ventes.SumAsync(f => f.MontantTva) },
            new() { Compte = "600", Libelle = "Achats de marchandises", Debit = await achats.SumAsync(f => f.EstAvoir ? -Math.Abs(f.TotalHt) : f.TotalHt) },
            new() { Compte = "44566", Libelle = "TVA déductible", Debit = await achats.SumAsync(f => f.EstAvoir ? -Math.Abs(f.TotalTva) : f.TotalTva) },
            new() { Compte = "53", Libelle = "Caisse", Debit = await entrees.SumAsync(o => o.Montant - o.MontantTPE),
                    Credit = await ops.Where(OperationCaisseCash.MouvementsDeCaisse).Where(o => o.TypeOperationCaisse == TypeOperationCaisse.Sortie).SumAsync(o => o.Montant) },
            new() { Compte = "512", Libelle = "Banque (TPE)", Debit = await entrees.SumAsync(o => o.MontantTPE) },
            new() { Compte = "411", Libelle = "Clients", EstSoldeTiers = true, Debit = await ctx.Clients.Where(c => c.Solde > 0).SumAsync(c => c.Solde) },
            new() { Compte = "401", Libelle = "Fournisseurs", EstSoldeTiers = true, Credit = await ctx.Fournisseurs.Where(f => f.Solde > 0).SumAsync(f => f.Solde) },
        };
        // The totals include the third-party balance rows, so debit and credit need not be equal.
        return (lignes, new BalanceTotaux { TotalDebit = lignes.Sum(l => l.Debit), TotalCredit = lignes.Sum(l => l.Credit) });
    }
}
