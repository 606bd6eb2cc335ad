/*
 * Builds, per product, the latest purchase conditions from one supplier's entry lines, and reads a
 * product's last purchase price from stored stats. Lines with a positive TTC price are loaded in
 * one join and grouped by product in memory. The newest line of each group supplies the price,
 * net, bonus, paid quantity and factor. A warning is added when that line lacks a bonus that an
 * older entry of the same type carried. Each method opens and disposes its own context from
 * _dbContextFactory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

/// <inheritdoc cref="IRepository{T, TKey}"/>
public partial class CommandeRepository : Repository<CommandeSet, Guid>
{
    public async Task<Dictionary<Guid, ConditionsAchat>> GetConditionsChezAsync(
        Guid fournisseurId, CancellationToken ct)
    {
        // An empty supplier id returns an empty dictionary without opening a context.
        if (fournisseurId == Guid.Empty)
            return new Dictionary<Guid, ConditionsAchat>();

        using var db = _dbContextFactory();

        // Lines with a zero or negative purchase price are filtered out here, so they can never
        // become a product's latest condition.
        var lignes = await (
            from le in db.Set<LigneEntreeSet>().AsNoTracking()
            join e in db.Set<EntreeFournisseurSet>().AsNoTracking() on le.EntreeId equals e.Id
            where e.FournisseurId == fournisseurId && le.PrixAchatTtc > 0
            select new
            {
                le.ProduitId,
                e.DateEntree,
                le.Id,
                le.PrixAchatTtc,
                le.Net,
                le.TypeBonus,
                le.ValeurBonus,
                le.Qte,
                e.IsRemiseGlobal,
                e.TypeEntree,
                le.PrixVente
            }).ToListAsync(ct);

        return lignes
            .GroupBy(r => r.ProduitId)
            .ToDictionary(g => g.Key, g =>
            {
                // Lines on the same date are ordered by descending line Id. tri[0] always exists
                // because every group holds at least one row.
                var tri = g.OrderByDescending(r => r.DateEntree)
                    .ThenByDescending(r => r.Id)
                    .ToList();
                var derniere = tri[0];
                var qtePayee = QtePayeeDe(derniere.TypeBonus, derniere.ValeurBonus, derniere.Qte);

                string? avertissement = null;
                // Only older lines of the same entry type with a real bonus count, so a bonus seen
                // on a different entry type raises no warning.
                var precedente = tri.Skip(1).FirstOrDefault(r =>
                    r.TypeBonus != default && r.ValeurBonus > 0 && r.TypeEntree == derniere.TypeEntree);

                // The warning applies only when the latest line has no bonus. For example, an
                // earlier non-quantity bonus of 0.1 prints as "UG 10 %".
                if (derniere.ValeurBonus <= 0 || derniere.TypeBonus == default)
                {
                    if (precedente != null)
                    {
                        avertissement =
                            $"Dernière facture du {derniere.DateEntree:dd/MM} sans UG ; celle du {precedente.DateEntree:dd/MM} portait "
                            + (precedente.TypeBonus == TypeBonus.UG_Qte
                                ? $"{precedente.ValeurBonus:0.##} gratuite(s)"
                                : $"UG {precedente.ValeurBonus * 100m:0.##} %")
                            + " — à renégocier, ou à ressaisir sur la ligne.";
                    }
                }

                // Prices are rounded to two decimals for the result, while FacteurDe receives the
                // unrounded price and net.
                return new ConditionsAchat(
                    Math.Round(derniere.PrixAchatTtc, 2),
                    Math.Round(derniere.Net, 2),
                    derniere.TypeBonus,
                    derniere.ValeurBonus,
                    derniere.DateEntree,
                    qtePayee,
                    ConditionsAchat.FacteurDe(derniere.IsRemiseGlobal, derniere.PrixAchatTtc,
                        derniere.TypeBonus, derniere.ValeurBonus, qtePayee, derniere.Net),
                    derniere.TypeEntree == TypeEntree.BL,
                    Math.Round(derniere.PrixVente, 2),
                    avertissement);
            });
    }

    public async Task<decimal> GetDernierPrixAchatAsync(Guid produitId)
    {
        using var db = _dbContextFactory();

        // Yields 0 when the product has no stats row.
        return await db.Set<ProduitStats>().AsNoTracking()
            .Where(s => s.ProduitId == produitId)
            .Select(s => s.DernierPrixAchat)
            .FirstOrDefaultAsync();
    }
}
