/*
 * Reads manually entered sale lines whose parent sortie falls in a date range. It returns them
 * twice: as a flat newest-first list and as per-product summaries ranked by line count, then
 * amount. One joined query fetches the rows; grouping, ordering, label defaults and ranking then
 * run in memory on that result.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.Ventes.VentesAVerifier;

public class VentesAVerifierRepository
{
    private readonly Func<AppDbContext> _factory;
    public VentesAVerifierRepository(Func<AppDbContext> dbContextFactory) { _factory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory)); }

    public async Task<(List<VenteAVerifierProduitRow> Produits, List<VenteAVerifierLigneRow> Lignes)> GetAsync(
        DateTime du,
        DateTime auInclusive,
        System.Threading.CancellationToken ct = default)
    {
        // A new context is built on each call and disposed when the method returns, so no tracked
        // state carries over between calls.
        using var dbContext = _factory();
        var start = du.Date;
        // The end bound is exclusive midnight of the following day: du 3 Mar 14:00 and au 5 Mar
        // 09:00 give start 3 Mar 00:00 and end 6 Mar 00:00, which covers all of 5 Mar.
        var end = auInclusive.Date.AddDays(1);

        // Saisie manuelle seulement.
        var rows = await dbContext.LigneSorties
            .AsNoTracking()
            .Where(x => x.SaisieManuelle)
            .Join(dbContext.Sorties.AsNoTracking(), l => l.SortieId, s => s.Id, (l, s) => new { l, s })
            .Where(x => x.s.Date >= start && x.s.Date < end)
            .Select(x => new
            {
                x.s.Date,
                Produit = x.l.LigneEntreesSet.Produit.NomCommercial,
                x.l.LigneEntreesSet.Lot,
                x.l.LigneEntreesSet.CodeBarre,
                x.l.Qte,
                x.l.PrixVente,
                x.l.TotalVente,
                EmployeNom = x.s.EmployeSet != null ? x.s.EmployeSet.Nom : null,
                EmployePrenom = x.s.EmployeSet != null ? x.s.EmployeSet.Prenom : null
            })
            .ToListAsync(ct);

        // Vendeur becomes "Admin" only when both name parts are blank; if only one is present,
        // Trim drops the leftover space.
        var lignes = rows
            .OrderByDescending(r => r.Date)
            .Select(r => new VenteAVerifierLigneRow
            {
                Date = r.Date,
                Produit = string.IsNullOrWhiteSpace(r.Produit) ? "—" : r.Produit!,
                Lot = r.Lot,
                CodeBarre = r.CodeBarre,
                Qte = r.Qte,
                PrixVente = r.PrixVente,
                Total = r.TotalVente,
                Vendeur = (string.IsNullOrWhiteSpace(r.EmployeNom) && string.IsNullOrWhiteSpace(r.EmployePrenom))
                    ? "Admin" : $"{r.EmployeNom} {r.EmployePrenom}".Trim()
            })
            .ToList();

        // Blank product names group under the same "—" placeholder the detail lines use, so
        // summaries and lines share keys.
        var produits = rows
            .GroupBy(r => string.IsNullOrWhiteSpace(r.Produit) ? "—" : r.Produit!)
            .Select(g => new VenteAVerifierProduitRow
            {
                Produit = g.Key,
                NbLignes = g.Count(),
                QteTotale = g.Sum(x => x.Qte),
                MontantTotal = g.Sum(x => x.TotalVente),
                DerniereVente = g.Max(x => x.Date)
            })
            .OrderByDescending(p => p.NbLignes)
            .ThenByDescending(p => p.MontantTotal)
            .ToList();

        // Rang is 1-based and follows the sorted order, so tied products still receive distinct
        // consecutive ranks.
        int rang = 1;
        foreach (var p in produits) p.Rang = rang++;

        return (produits, lignes);
    }
}
