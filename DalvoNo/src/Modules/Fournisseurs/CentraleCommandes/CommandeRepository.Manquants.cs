/*
 * Builds purchasing views and deletes supplier orders, with each method creating and disposing its
 * own context. GetManquantsInstancesAsync loads shortfall rows tied to open sales instances,
 * groups them per product, then enriches each group from separate stats, name, stock and client
 * lookups. GetCommandesClientAsync lists client requests with their product name and last purchase
 * price. DeleteCommandeAsync queues recalculation and reopens linked instances before removing the
 * order's lines and then the order itself.
 */
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using Microsoft.EntityFrameworkCore;
using static Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions;
using Dtos = global::DalvoNo.Modules.Fournisseurs.CentraleCommandes;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

public partial class CommandeRepository : Repository<CommandeSet, Guid>
{
    /// <summary>
    /// Besoins manquants agrégés par produit (table InstanceManquante) :
    /// besoins de VENTE SEULE — une IM issue d'une commande client n'alimente pas
    /// ce besoin. Selon <paramref name="commandes"/>, renvoie les besoins non
    /// couverts ou les besoins déjà commandés.
    /// </summary>
    public async Task<List<BesoinManquantEntry>> GetManquantsInstancesAsync(bool commandes = false, CancellationToken ct = default)
    {
        using var context = _dbContextFactory();

        // Besoins de VENTE SEULE : une IM issue d'une commande client n'alimente
        // pas la centrale.
        var raw = await context.Set<ProduitsManquantsSet>()
            .AsNoTracking()
            .Where(i => i.SortieVente.IsInstance && !i.SortieVente.IsInstanceReglee)
            .Select(i => new { i.ProduitId, i.Qte, InstanceId = i.SortieVenteId, i.DateCommande, i.EstCommande, Date = i.DateSignalement, i.SortieVente.ClientSetId })
            .ToListAsync(ct);

        // The EnCommande filter runs in memory so raw keeps both states for CommandeSansSuite and
        // the detail below. Nb counts rows, not distinct instances, and PremiereInstance is the
        // smallest id. Groups sort by total quantity, so rows of 2 and 3 for A and 4 for B put A
        // (5) first.
        var groups = raw
            .Where(i => i.EstCommande == commandes)
            .GroupBy(i => i.ProduitId)
            .Select(g => new { ProduitId = g.Key, Qte = g.Sum(x => (decimal)x.Qte), Nb = g.Count(), PremiereInstance = g.Min(x => x.InstanceId),
                DateCommande = g.Max(x => x.DateCommande) })
            .OrderByDescending(x => x.Qte)
            .ToList();

        // These ids drive the IN-style filters of the three lookups below; with no groups, every
        // lookup comes back empty.
        var ids = groups.Select(g => g.ProduitId).ToList();
        // Assumes at most one stats row per product, since ToDictionaryAsync throws on a duplicate
        // key.
        var statById = await context.Set<ProduitStats>().AsNoTracking()
            .Where(s => ids.Contains(s.ProduitId))
            .ToDictionaryAsync(s => s.ProduitId, ct);

        var noms = await (from p in context.Set<ProduitSet>().AsNoTracking()
                          where ids.Contains(p.Id)
                          select new { ProduitBaseId = p.Id, Designation = p.NomCommercial })
            .ToListAsync(ct);
        var nameById = noms.ToDictionary(x => x.ProduitBaseId, x => x.Designation);

        // Stock local actuel.
        var stocks = await context.Set<StockSet>().AsNoTracking()
            .Where(s => ids.Contains(s.LigneEntreeSet.ProduitId))
            .GroupBy(s => s.LigneEntreeSet.ProduitId)
            .Select(g => new { ProduitId = g.Key, Qte = g.Sum(s => s.Qte) })
            .ToListAsync(ct);
        // A negative stock total is clamped, so a sum of -3 shows as 0.
        var stockById = stocks.ToDictionary(s => s.ProduitId, s => Math.Max(s.Qte, 0m));

        // Clients associés aux instances manquantes.
        var clientIds = raw.Where(x => x.ClientSetId.HasValue).Select(x => x.ClientSetId!.Value).Distinct().ToList();
        // Client ids come from all of raw, including rows whose ordered flag differs from the
        // requested view.
        var clientById = await context.Set<ClientSet>().AsNoTracking()
            .Where(c => clientIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.Nom, ct);

        // Instances individuelles par produit (détail dépliable de la ligne).
        return groups.Select(g =>
        {
            // When no stats row exists, st stays null and the price and suggested quantity fall
            // back to 0, with no supplier.
            statById.TryGetValue(g.ProduitId, out var st);
            // CommandeSansSuite is true only in the uncovered view, when the same product also has
            // ordered rows. Instances reads raw without the ordered filter, so its per-instance
            // totals can exceed QteManquante. Date and client come from the first row of each
            // instance group.
            return new BesoinManquantEntry
            {
                ProduitId = g.ProduitId,
                NomProduit = nameById.TryGetValue(g.ProduitId, out var nom) ? nom : "—",
                QteManquante = g.Qte,
                NombreInstances = g.Nb,
                PremiereInstanceId = g.PremiereInstance,
                QteSuggere = st?.QteSuggere ?? 0,
                PrixAchat = st?.DernierPrixAchat ?? 0,
                DernierFournisseurId = st?.DernierFournisseurId,
                EstCommande = commandes,
                DateCommande = g.DateCommande,
                CommandeSansSuite = !commandes && raw.Any(x => x.ProduitId == g.ProduitId && x.EstCommande),
                QteStockActuelle = stockById.TryGetValue(g.ProduitId, out var cur) ? cur : 0,
                Instances = raw
                    .Where(x => x.ProduitId == g.ProduitId)
                    .GroupBy(i => i.InstanceId)
                    .Select(i => new InstanceManquanteEntry
                    {
                        InstanceId = i.Key,
                        Date = i.First().Date,
                        Qte = i.Sum(x => (decimal)x.Qte),
                        Client = i.First().ClientSetId is int cid && clientById.TryGetValue(cid, out var cn)
                            ? cn : "Client non renseigné",
                    })
                    .OrderBy(i => i.InstanceId)
                    .ToList(),
            };
        }).ToList();
    }

    /// <summary>
    /// Commandes clients : produits à acquérir pour les clients — distincts du
    /// manque de stock.
    /// </summary>
    public async Task<List<CommandeClientEntry>> GetCommandesClientAsync(CancellationToken ct = default)
    {
        using var context = _dbContextFactory();
        // The left join keeps requests whose product no longer matches, shown with a dash instead
        // of a name.
        var rows = await (from c in context.Set<CommandeClientSet>().AsNoTracking()
                          join p in context.Set<ProduitSet>().AsNoTracking()
                              on c.ProduitId equals p.Id into pj
                          from p in pj.DefaultIfEmpty()
                          select new
                          {
                              c.Id, c.ProduitId,
                              NomProduit = p != null ? p.NomCommercial : "—",
                              ClientNom = c.NomClient, c.Telephone, c.Qte,
                              c.DateDemande, c.Statut
                          })
            .OrderByDescending(x => x.DateDemande)
            .ToListAsync(ct);

        // Prix de référence (dernier prix d'achat) — clés distinctes des
        // lignes client (plusieurs demandes peuvent viser le même produit).
        var ids = rows.Select(r => r.ProduitId).Distinct().ToList();
        // Ids are distinct because several requests can target the same product.
        var statById = await context.Set<ProduitStats>().AsNoTracking()
            .Where(s => ids.Contains(s.ProduitId))
            .ToDictionaryAsync(s => s.ProduitId, ct);

        return rows.Select(r =>
        {
            statById.TryGetValue(r.ProduitId, out var st);
            // A blank client name becomes a dash, and other names are trimmed. The price falls
            // back to 0 when the product has no stats row.
            return new CommandeClientEntry
            {
                Id = r.Id, ProduitId = r.ProduitId, NomProduit = r.NomProduit,
                Client = string.IsNullOrWhiteSpace(r.ClientNom) ? "—" : r.ClientNom.Trim(),
                Telephone = r.Telephone, Qte = r.Qte, DateDemande = r.DateDemande, Statut = r.Statut,
                PrixAchat = st?.DernierPrixAchat ?? 0m,
            };
        }).ToList();
    }

    /// <summary>
    /// Supprime une commande et ses lignes, après avoir enfilé le recalcul de ses
    /// produits et rouvert les instances liées.
    /// </summary>
    public async Task DeleteCommandeAsync(Guid commandeId)
    {
        using var context = _dbContextFactory();
        // Both steps must run before the deletes, because they need the order's lines and links to
        // find what to recalculate and reopen.
        await EnfilerRecalculCommandeAsync(context, commandeId);
        await RouvrirInstancesDuBonAsync(context, commandeId);

        // ExecuteDeleteAsync runs immediately against the database, outside change tracking. The
        // lines are removed before their order.
        await context.Set<LigneCommandeSet>()
            .Where(l => l.CommandeId == commandeId)
            .ExecuteDeleteAsync();
        await context.Set<CommandeSet>()
            .Where(c => c.Id == commandeId)
            .ExecuteDeleteAsync();
    }

    /// <summary>Enfile le recalcul des produits présents dans les lignes d'une commande.</summary>
    private static async Task EnfilerRecalculCommandeAsync(Microsoft.EntityFrameworkCore.DbContext context, Guid commandeId)
    {
        // Distinct ensures a product that appears on several lines is queued only once.
        var produits = await context.Set<LigneCommandeSet>().AsNoTracking()
            .Where(l => l.CommandeId == commandeId)
            .Select(l => l.ProduitId)
            .Distinct()
            .ToListAsync();
        // With no lines, nothing is queued and no save is made.
        if (produits.Count == 0) return;

        EnfilerRecalcul(context, produits);
        // This save persists whatever EnfilerRecalcul staged on the context.
        await context.SaveChangesAsync();
    }
}
