/*
 * Reads two things for the central order screen: the minimum order amount of each supplier, and
 * the unsettled missing-stock instances of one product. Each query opens its own context from
 * _dbContextFactory and reads without change tracking. The instance query joins missing-product
 * rows to their sale exits, then loads client names in a second query and groups the rows per sale
 * exit in memory.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

public partial class CommandeRepository : Repository<CommandeSet, Guid>
{
    /// <summary>
    /// Retourne les minimums de commande par fournisseur, en un seul appel.
    /// Les fournisseurs sans condition grossiste ou avec un minimum à 0 sont omis.
    /// </summary>
    public async Task<Dictionary<Guid, decimal>> GetFrancosAsync(CancellationToken ct = default)
    {
        await using var db = _dbContextFactory();
        // Each supplier may have at most one condition with a positive minimum, because
        // ToDictionaryAsync throws on a duplicate key.
        return await db.Set<ConditionGrossisteSet>()
            .AsNoTracking()
            .Where(c => c.MinimumCommande > 0)
            .ToDictionaryAsync(c => c.FournisseurId, c => c.MinimumCommande, ct);
    }

    /// <summary>
    /// Retourne les instances manquantes non réglées d'un produit, une entrée par
    /// sortie de vente, avec le nom du client et l'état de commande.
    /// </summary>
    public async Task<List<InstanceManquanteEntry>> GetInstancesProduitAsync(Guid produitId, CancellationToken ct = default)
    {
        using var db = _dbContextFactory();

        // The join yields one row per missing-product line, so one sale exit can appear several
        // times.
        var rows = await (
                from m in db.Set<ProduitsManquantsSet>().AsNoTracking()
                join so in db.Set<SortieVenteChifaSet>().AsNoTracking() on m.SortieVenteId equals so.Id
                where m.ProduitId == produitId && so.IsInstance && !so.IsInstanceReglee
                select new { m.SortieVenteId, m.Qte, so.Date, so.ClientSetId, m.EstCommande })
            .ToListAsync(ct);

        // Returning here skips the client query when nothing matches.
        if (rows.Count == 0)
            return [];

        var clientIds = rows
            .Where(x => x.ClientSetId.HasValue)
            .Select(x => x.ClientSetId.Value)
            .Distinct()
            .ToList();

        // An empty id list skips the database round trip, and clients with no matching row get no
        // name.
        var clients = clientIds.Count == 0
            ? new Dictionary<int, string>()
            : (await db.Set<ClientSet>()
                .AsNoTracking()
                .Where(c => clientIds.Contains(c.Id))
                .Select(c => new { c.Id, c.Nom, c.Prenom })
                .ToListAsync(ct))
              .ToDictionary(c => c.Id, c => Statistiques.BoitesVendues.BoitesVenduesRepository.NomClient(c.Nom, c.Prenom));

        return rows
            .GroupBy(x => x.SortieVenteId)
            .Select(g =>
            {
                // Date and client come from the same sale exit, so the first row stands for the
                // group.
                var premier = g.First();
                // For example, rows for one exit with Qte 2 and 3, only one of them ordered, give
                // Qte 5 and EstCommande true.
                return new InstanceManquanteEntry
                {
                    InstanceId = g.Key,
                    Qte = g.Sum(x => x.Qte),
                    Date = premier.Date,
                    Client = premier.ClientSetId.HasValue && clients.TryGetValue(premier.ClientSetId.Value, out var nom) ? nom : null,
                    EstCommande = g.Any(x => x.EstCommande)
                };
            })
            .OrderBy(i => i.InstanceId)
            .ToList();
    }
}
