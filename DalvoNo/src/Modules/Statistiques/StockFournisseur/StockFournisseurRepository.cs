/*
 * Builds per-supplier stock valuation rows. One query reads stock lines with a positive quantity
 * and sale price, and a second loads the names of the suppliers they point to. The rest is grouped
 * in memory. Lines with no supplier entry, an unknown supplier id or a blank name fall under
 * "AUTRES". Rows come out largest stock value first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Statistiques.StockFournisseur
{
    public class StockFournisseurRepository
    {
        private readonly Func<AppDbContext> _factory;
        private const string Autres = "AUTRES";

        public StockFournisseurRepository(Func<AppDbContext> dbContextFactory)
        {
            _factory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
        }

        public async Task<List<StockFournisseurRow>> GetStockParFournisseurAsync(CancellationToken ct = default)
        {
            // A fresh context is created for each call and disposed on return, so it stays open
            // for both queries below.
            using var db = _factory();
            // The supplier id is set only when the entry is a supplier entry; other entry kinds
            // give null and end up in AUTRES. PV is the line's stock value, e.g. 3 units at 100
            // give 300.
            var brut = await db.Stock.AsNoTracking()
                .Where(s => s.Qte > 0 && s.LigneEntreeSet!.PrixVente > 0)
                .Select(s => new
                {
                    FId = s.LigneEntreeSet!.Entree is EntreeFournisseurSet ? (Guid?)((EntreeFournisseurSet)s.LigneEntreeSet.Entree).FournisseurId : null,
                    s.LigneEntreeSet.Entree.TypeEntree, EstPara = s.LigneEntreeSet.Produit is ParapharmacieSet,
                    PV = s.LigneEntreeSet.PrixVente * s.Qte, s.Qte
                })
                .ToListAsync(ct);
            var fids = brut.Where(r => r.FId != null).Select(r => r.FId!.Value).Distinct().ToList();
            var nameMap = (await db.Fournisseurs.AsNoTracking()
                .Where(f => fids.Contains(f.Id))
                .Select(f => new { f.Id, f.Nom })
                .ToListAsync(ct))
                .ToDictionary(x => x.Id, x => x.Nom);
            var xs = brut.ConvertAll(r =>
            {
                string? nom = null;
                if (r.FId != null && nameMap.TryGetValue(r.FId.Value, out var n) && !string.IsNullOrWhiteSpace(n))
                {
                    nom = n;
                }
                return new { Nom = nom ?? Autres, r.TypeEntree, r.EstPara, r.PV, r.Qte };
            });
            // Rows are grouped by resolved name, not by id, so two suppliers sharing a name merge
            // into one row.
            return xs.GroupBy(x => x.Nom).Select(g =>
            {
                // Every entry type other than Facture counts on the BL side. A null para flag
                // keeps both product kinds, so TotalBl equals TotBMed plus TotBPara.
                decimal SumPV(bool facture, bool? para) => g.Where(x => (x.TypeEntree == TypeEntree.Facture) == facture && (!para.HasValue || x.EstPara == para.Value)).Sum(x => x.PV);
                decimal SumQte(bool facture, bool? para) => g.Where(x => (x.TypeEntree == TypeEntree.Facture) == facture && (!para.HasValue || x.EstPara == para.Value)).Sum(x => x.Qte);
                return new StockFournisseurRow
                {
                    Fournisseur = g.Key,
                    StockGlob = g.Sum(x => x.PV),
                    TotalBl = SumPV(false, null),
                    TotalFact = SumPV(true, null),
                    TotFMed = SumPV(true, false),
                    TotFPara = SumPV(true, true),
                    TotBMed = SumPV(false, false),
                    TotBPara = SumPV(false, true),
                    NbU = g.Sum(x => x.Qte),
                    NbBl = SumQte(false, null),
                    NbBMed = SumQte(false, false),
                    NbBPara = SumQte(false, true),
                    NbFMed = SumQte(true, false),
                    NbFPara = SumQte(true, true),
                };
            }).OrderByDescending(r => r.StockGlob).ToList();
        }
    }
}
