/*
 * Computes read-only client and supplier statistics: totals, top positive balances and supplier
 * due dates taken from supplier entries. Each public method builds its own context from the
 * factory and disposes it on return, so calls share no state and can run in any order. Only
 * accounts with a positive balance are counted anywhere.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Statistiques.ClientsFournisseurs;

/// <summary>
/// Lecture seule des comptes (plus de n° de téléphone sur le client) + échéances fournisseur
/// (dérivées des entrée_fournisseur.echeance, la source canonique).
/// </summary>
public class ClientsFournisseursRepository
{
    /// <summary>
    /// Called once per query method; each resulting context lives only for that call.
    /// </summary>
    private readonly Func<AppDbContext> _factory;
    public ClientsFournisseursRepository(Func<AppDbContext> dbContextFactory)
    {
        _factory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
    }

    public async Task<ClientsFournisseursKpis> GetKpisAsync(CancellationToken ct = default)
    {
        var today = DateTime.Today;
        using var db = _factory();

        var kpis = new ClientsFournisseursKpis();

        kpis.TotalCreances = await db.Clients.AsNoTracking().Where(c => c.Solde > 0).SumAsync(c => c.Solde, ct);
        kpis.NbDebiteurs = await db.Clients.AsNoTracking().CountAsync(c => c.Solde > 0, ct);
        // A credit limit of 0 or less never counts as exceeded.
        kpis.NbDepassementPlafond = await db.Clients.AsNoTracking()
            .CountAsync(c => c.LimitCredit > 0 && c.Solde > c.LimitCredit, ct);

        kpis.TotalDettes = await db.Fournisseurs.AsNoTracking().Where(f => f.Solde > 0).SumAsync(f => f.Solde, ct);
        kpis.NbCrediteurs = await db.Fournisseurs.AsNoTracking().CountAsync(f => f.Solde > 0, ct);

        // Échéances fournisseur : dérivées d'entrée_fournisseur.echeance (source canonique)
        var echeances = await db.Set<EntreeFournisseurSet>().AsNoTracking()
            .Where(e => e.Echeance.HasValue
                     && e.Echeance.Value < today
                     && e.Fournisseur!.Solde > 0)
            .Select(e => new { e.FournisseurId, e.Fournisseur!.Solde })
            .Distinct()
            .ToListAsync(ct);
        // Rows are distinct (supplier, balance) pairs, so a supplier with three past-due entries
        // and a balance of 500 adds 1 to the count and 500 to the amount, not 1500.
        kpis.NbEcheancesDepassees = echeances.Count;
        kpis.MontantEcheancesDepassees = echeances.Sum(x => x.Solde);

        return kpis;
    }

    public async Task<List<CompteSolde>> GetTopClientsAsync(int take = 30, CancellationToken ct = default)
    {
        using var db = _factory();
        // Names are joined with a space and trimmed, so a missing first name yields just the last
        // name.
        return await db.Clients.AsNoTracking().Where(c => c.Solde > 0).OrderByDescending(c => c.Solde).Take(take)
            .Select(c => new CompteSolde
            {
                // Identification client SANS numero : nom + prenom
                Nom = ((c.Nom ?? "") + " " + (c.Prenom ?? "")).Trim(),
                Solde = c.Solde,
                Plafond = c.LimitCredit,
                Depassement = c.LimitCredit > 0 && c.Solde > c.LimitCredit,
            })
            .ToListAsync(ct);
    }

    public async Task<List<CompteSolde>> GetTopFournisseursAsync(int take = 30, CancellationToken ct = default)
    {
        using var db = _factory();
        // Plafond and Depassement are left at their defaults for suppliers.
        return await db.Fournisseurs.AsNoTracking().Where(f => f.Solde > 0).OrderByDescending(f => f.Solde).Take(take)
            .Select(f => new CompteSolde { Nom = f.Nom!, Solde = f.Solde })
            .ToListAsync(ct);
    }

    /// <summary>
    /// Returns up to take suppliers with an owed balance, each with one due date: its oldest
    /// past-due entry if any, otherwise its nearest upcoming one. Entries are compared by calendar
    /// date here.
    /// </summary>
    public async Task<List<EcheanceFournisseur>> GetEcheancesAsync(int take = 50, CancellationToken ct = default)
    {
        var today = DateTime.Today;
        using var db = _factory();

        // Depuis entrée_fournisseur.echeance (source canonique) : une échéance = la plus ancienne
        // entrée échue du fournisseur ; sinon (non échu) la plus proche à venir.
        var rows = await db.Set<EntreeFournisseurSet>().AsNoTracking()
            .Where(e => e.Echeance.HasValue && e.Fournisseur!.Solde > 0)
            .GroupBy(e => new { e.FournisseurId, e.Fournisseur!.Nom, e.Fournisseur.Solde })
            .Select(g => new
            {
                g.Key.Nom,
                g.Key.Solde,
                PlusAncienneEchue = g.Where(x => x.Echeance!.Value.Date < today).Min(x => (DateTime?)x.Echeance),
                ProchaineAVenir = g.Where(x => x.Echeance!.Value.Date >= today).Min(x => (DateTime?)x.Echeance),
            })
            .Where(x => x.PlusAncienneEchue != null || x.ProchaineAVenir != null)
            .OrderBy(x => x.PlusAncienneEchue ?? x.ProchaineAVenir)
            .Take(take)
            .ToListAsync(ct);

        return rows.Select(r =>
        {
            // Never null: the query keeps only groups where at least one of the two dates exists.
            var e = (r.PlusAncienneEchue ?? r.ProchaineAVenir)!.Value.Date;
            return new EcheanceFournisseur
            {
                Nom = r.Nom!,
                Solde = r.Solde,
                Echeance = e,
                JoursRetard = (int)(today - e).TotalDays,
                EstDepassee = e < today,
            };
        }).OrderBy(e => e.Echeance).ToList();
    }
}
