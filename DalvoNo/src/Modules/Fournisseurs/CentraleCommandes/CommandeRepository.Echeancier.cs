/*
 * Builds a supplier payment schedule, one row per horizon, and a single order line for one
 * product. For the schedule, it loads the suppliers with a positive balance, their entries with a
 * positive net total, and the bons from BonsAFacturerAsync. For each horizon it passes each
 * supplier's balance and entries to DuAvant with a cutoff date, then adds the bons due by that
 * date. Each method opens its own context from _dbContextFactory, which is disposed when the
 * method returns.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

public partial class CommandeRepository : Repository<CommandeSet, Guid>
{
    /// <summary>
    /// Pour chaque horizon (en jours), montant dû aux fournisseurs à solde positif,
    /// augmenté des bons à facturer arrivant à échéance. Un horizon négatif donne
    /// la part du solde hors des échéances à venir.
    /// </summary>
    public async Task<List<(int, decimal, decimal, int)>> GetEcheancierAsync(
        IReadOnlyList<int> horizons, CancellationToken ct = default)
    {
        using var db = _dbContextFactory();

        var fournisseurs = await db.Set<FournisseurSet>()
            .AsNoTracking()
            .Where(f => f.Solde > 0)
            .Select(f => new { f.Id, f.Solde })
            .ToListAsync(ct);

        var bons = await BonsAFacturerAsync(db, null, ct);
        // A delay of zero or less gives a null due date, and a lifted comparison against null is
        // false, so those bons never count in any horizon. Example: Item2 on the 10th at 14:00
        // with Item4 = 30 gives a due date 30 days later at midnight.
        var bonsEcheances = bons
            .Select(b => (Montant: b.Item3,
                          Echeance: b.Item4 <= 0 ? (DateTime?)null : b.Item2.Date.AddDays(b.Item4)))
            .ToList();

        // With nothing to report, every horizon gets zeros and the entries query is skipped.
        if (fournisseurs.Count == 0 && bonsEcheances.Count == 0)
            return horizons.Select(h => (h, 0m, 0m, 0)).ToList();

        var ids = fournisseurs.Select(x => x.Id).ToList();
        // The Contains call limits the entries to the suppliers with a positive balance loaded
        // above.
        var entrees = await db.Set<EntreeFournisseurSet>()
            .AsNoTracking()
            .Where(e => ids.Contains(e.FournisseurId) && e.TotalNet > 0)
            .Select(e => new { e.FournisseurId, e.Id, e.DateEntree, e.TotalNet, e.Echeance })
            .ToListAsync(ct);

        var aujourdhui = DateTime.Today;
        var resultat = new List<(int, decimal, decimal, int)>();
        foreach (var h in horizons)
        {
            decimal montant = 0;
            decimal detail = 0;
            var nb = 0;
            foreach (var f in fournisseurs)
            {
                // The entry list is filtered again for every horizon and supplier pair, so the
                // cost grows with horizons × suppliers × entries.
                var factures = entrees
                    .Where(e => e.FournisseurId == f.Id)
                    .Select(e => (e.DateEntree, e.TotalNet, e.Echeance, e.Id))
                    .ToList();

                if (h < 0)
                {
                    // A negative horizon uses a cutoff near DateTime.MaxValue. Only the balance
                    // left over counts: a Solde of 1000 with 700 returned gives 300, and nb goes
                    // up by one.
                    var aEcheoir = DuAvant(f.Solde, factures, aujourdhui, DateTime.MaxValue.AddDays(-1)).Item1;
                    var reste = f.Solde - aEcheoir;
                    if (reste > 0)
                    {
                        montant += reste;
                        nb++;
                    }
                }
                else
                {
                    // Only non-negative horizons add to detail, and nb counts only suppliers whose
                    // due amount is positive.
                    var (du, part) = DuAvant(f.Solde, factures, aujourdhui, aujourdhui.AddDays(h));
                    if (du > 0)
                    {
                        montant += du;
                        detail += part;
                        nb++;
                    }
                }
            }

            // A non-negative horizon includes overdue bons as well. A negative horizon takes only
            // bons strictly before today, and bons never change nb.
            montant += h >= 0
                ? bonsEcheances.Where(b => b.Echeance <= aujourdhui.AddDays(h)).Sum(b => b.Montant)
                : bonsEcheances.Where(b => b.Echeance < aujourdhui).Sum(b => b.Montant);

            resultat.Add((h, montant, detail, nb));
        }
        return resultat;
    }

    /// <summary>
    /// Ligne de commande pour un seul produit (nom, stock et équivalents),
    /// ou null si le produit n'existe pas.
    /// </summary>
    public async Task<LigneCommandeSet?> GetEquivalentsProduitAsync(
        Guid produitId, CancellationToken ct = default)
    {
        using var db = _dbContextFactory();

        var produit = await db.Set<ProduitSet>()
            .AsNoTracking()
            .Where(x => x.Id == produitId)
            .Select(x => new { x.NomCommercial, x.QteStock })
            .FirstOrDefaultAsync(ct);
        if (produit == null) return null;

        var ligne = new LigneCommandeSet
        {
            ProduitId  = produitId,
            NomProduit = produit.NomCommercial,
            QteStock   = produit.QteStock,
        };
        // Reuses the same context while it is still open, so the call must come before the method
        // returns.
        await LoadEquivalentsAsync(db, new[] { ligne }, ct);
        return ligne;
    }
}
