/*
 * Builds the "commandesClients.list" response from the client orders returned by
 * CommandeRepository. It collects the distinct product ids and, when there are any, joins
 * ProduitStats to suppliers through DernierFournisseurId to build a map from product to supplier.
 * Each entry becomes a CommandeClientDto with its status mapped to the mobile form, plus the
 * supplier id and name or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Liste des commandes clients du poste. Le fournisseur de chaque produit
/// est agrégé explicitement depuis <c>ProduitStats.DernierFournisseurId</c>.
/// </summary>
public class CommandesClientsListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public CommandesClientsListHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "commandesClients.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var repo = new CommandeRepository(() => _dbFactory());
        var entrees = await repo.GetCommandesClientsAsync(true);

        var produits = entrees.Select(e => e.ProduitId).Distinct().ToList();
        var fournisseurs = new Dictionary<Guid, (Guid Id, string Nom)>();
        // With no entries, the database query is skipped and the map stays empty.
        if (produits.Count > 0)
        {
            using var db = _dbFactory();
            var stats = db.Set<ProduitStats>().AsNoTracking();
            // Stats with no last supplier are filtered out. The inner join also drops stats whose
            // supplier row is missing, and the Guid? cast makes both join keys the same type.
            var liens = stats
                .Where(s => produits.Contains(s.ProduitId) && s.DernierFournisseurId != null)
                .Join(db.Set<FournisseurSet>().AsNoTracking(),
                      s => s.DernierFournisseurId, f => (Guid?)f.Id,
                      (s, f) => new { s.ProduitId, f.Id, f.Nom });
            // ToDictionaryAsync throws if the query returns two rows for the same ProduitId.
            fournisseurs = await liens.ToDictionaryAsync(x => x.ProduitId, x => (x.Id, x.Nom), ct);
        }

        // Products with no entry in the map get null for both supplier fields.
        return entrees.Select(e => new CommandeClientDto(
                e.Id, e.ProduitId, e.NomProduit, e.Client, e.Telephone, e.Qte,
                e.DateDemande, e.PrixAchat, CentraleMappage.VersStatutClientMobile(e.Statut),
                fournisseurs.TryGetValue(e.ProduitId, out var a) ? a.Id : null,
                fournisseurs.TryGetValue(e.ProduitId, out var b) ? b.Nom : null))
            .ToList();
    }
}
