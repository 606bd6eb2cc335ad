/*
 * Reads a product's purchase history from supplier receipt lines and turns it into history
 * entries, newest first, with the first entry flagged as the latest. One query filters, sorts,
 * projects and limits the rows in the database, then an in-memory pass rounds the prices and
 * derives the delivery-note flag.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

public partial class CommandeRepository : Repository<CommandeSet, Guid>
{
    /// <summary>
    /// Historique des achats (entrées produit) pour un produit, toutes centrales et fournisseurs confondus.
    /// Ne compte que les lignes dont <see cref="LigneEntreeSet.PrixAchatTtc"/> est strictement positif
    /// (exclut offerts et gratuits).
    /// </summary>
    public async Task<List<AchatFournisseurHistoEntry>> GetAchatHistoriqueAsync(
        Guid produitId,
        int take,
        CancellationToken ct)
    {
        // A fresh context is created for each call and disposed when the method returns, so the
        // query must complete first.
        using var db = _dbContextFactory();

        // Sorting by Id after date breaks ties, so Take always keeps the same rows. The casts hold
        // because the filter keeps only supplier entries.
        var rows = await db.Set<LigneEntreeSet>()
            .AsNoTracking()
            .Where(le => le.ProduitId == produitId
                      && le.Entree is EntreeFournisseurSet
                      && le.PrixAchatTtc > 0)
            .OrderByDescending(le => le.Entree.DateEntree)
            .ThenByDescending(le => le.Id)
            .Select(le => new
            {
                le.EntreeId,
                le.Entree.DateEntree,
                Fournisseur = ((EntreeFournisseurSet)le.Entree).Fournisseur.Nom,
                FournisseurId = (Guid?)((EntreeFournisseurSet)le.Entree).FournisseurId,
                le.Entree.TypeEntree,
                le.Qte,
                le.Net,
                le.PrixAchatTtc,
                le.TypeBonus,
                le.ValeurBonus,
            })
            .Take(take)
            .ToListAsync(ct);

        // Prices are rounded to two decimals, so 3.456 becomes 3.46.
        var result = rows.Select(r => new AchatFournisseurHistoEntry
        {
            EntreeId = r.EntreeId,
            Date = r.DateEntree,
            Fournisseur = r.Fournisseur,
            FournisseurId = r.FournisseurId,
            EstBL = r.TypeEntree == TypeEntree.BL,
            Qte = r.Qte,
            PrixAchat = Math.Round(r.Net, 2),
            PrixTarif = Math.Round(r.PrixAchatTtc, 2),
            TypeBonus = r.TypeBonus,
            ValeurBonus = r.ValeurBonus,
        }).ToList();

        // Only the first row, which is the newest by the sort, gets the flag. An empty result is
        // returned unchanged.
        if (result.Count > 0)
            result[0].IsLatest = true;

        return result;
    }
}
