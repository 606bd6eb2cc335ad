using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Taches;

/// <summary>
/// Le reste dû de chaque facture fournisseur : les règlements d'un fournisseur soldent ses
/// factures de la plus ancienne à la plus récente (FIFO).
/// </summary>
public sealed class SoldesFournisseurService
{
    private readonly Func<AppDbContext> _db;

    public SoldesFournisseurService(Func<AppDbContext>? db = null) => _db = db ?? (() => new AppDbContext());

    public sealed record LigneSolde(Guid? FournisseurId, string? NomFournisseur, string? NumeroFacture,
        DateTime DateOperation, DateTime? DateEcheance, decimal Solde);

    /// <param name="fournisseurId">Null : tous les fournisseurs.</param>
    public async Task<List<LigneSolde>> SoldesLignesAsync(Guid? fournisseurId, CancellationToken ct = default)
    {
        await using var db = _db();
        var factures = await db.Set<EntreeFournisseurSet>().AsNoTracking()
            .Where(f => fournisseurId == null || f.FournisseurId == fournisseurId)
            .OrderBy(f => f.DateEntree)
            .Select(f => new { f.FournisseurId, f.Fournisseur.Nom, f.Numero, f.DateEntree, f.Echeance, f.TotalNetFacture })
            .ToListAsync(ct);
        var payes = await db.PaiementFournisseurSets.AsNoTracking()
            .Where(p => fournisseurId == null || p.FournisseurId == fournisseurId)
            .GroupBy(p => p.FournisseurId)
            .ToDictionaryAsync(g => g.Key, g => g.Sum(p => p.Montant), ct);

        var lignes = new List<LigneSolde>();
        foreach (var f in factures)
        {
            var reste = payes.GetValueOrDefault(f.FournisseurId);
            var couvert = Math.Clamp(reste, 0, Math.Max(0, f.TotalNetFacture));
            payes[f.FournisseurId] = reste - couvert;
            lignes.Add(new LigneSolde(f.FournisseurId, f.Nom, f.Numero, f.DateEntree, f.Echeance, f.TotalNetFacture - couvert));
        }
        return lignes;
    }
}
