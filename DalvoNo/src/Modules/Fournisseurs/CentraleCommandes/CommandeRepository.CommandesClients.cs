/*
 * Loads customer order requests in one no-tracking query, optionally limited to pending or ordered
 * ones, sorted by status and then newest request first. A second query fetches the stats rows for
 * the distinct products in those requests. Each row is then turned into an entry by ToClientEntry,
 * which also receives a lookup of stats by product id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes
{
	public partial class CommandeRepository : Repository<CommandeSet, Guid>
	{
		public async Task<List<CommandeClientEntry>> GetCommandesClientsAsync(bool activeOnly = false)
		{
			List<CommandeClientEntry> result;
			using (DbContext db = this._dbContextFactory())
			{
				IQueryable<CommandeClientSet> query = db.Set<CommandeClientSet>().AsNoTracking<CommandeClientSet>().AsQueryable();
				if (activeOnly)
				{
					query = query.Where(c => c.Statut == StatutCommandeClient.EnAttente || c.Statut == StatutCommandeClient.Commande);
				}
				// The display name uses the linked client's last and first names, and falls back
				// to the stored NomClient when no client is linked.
				var list = await query.OrderBy(c => c.Statut).ThenByDescending(c => c.DateDemande).Select(c => new
				{
					c.Id,
					c.ProduitId,
					NomProduit = c.Produit.NomCommercial,
					ClientNom = (c.Client != null) ? (c.Client.Nom + " " + c.Client.Prenom) : c.NomClient,
					c.Telephone,
					c.Qte,
					c.DateDemande,
					c.Statut
				}).ToListAsync(default(CancellationToken));
				// An empty result skips the stats query.
				if (list.Count == 0)
				{
					result = new List<CommandeClientEntry>();
				}
				else
				{
					// Duplicate product ids are removed so each product is matched once in the
					// stats query.
					List<Guid> ids = list.Select(r => r.ProduitId).Distinct<Guid>().ToList<Guid>();
					List<ProduitStats> stats = await db.Set<ProduitStats>().AsNoTracking<ProduitStats>().Where(s => ids.Contains(s.ProduitId)).ToListAsync(default(CancellationToken));
					Dictionary<Guid, ProduitStats> statById = stats.ToDictionary(s => s.ProduitId);
					result = list.Select(r => this.ToClientEntry(r.Id, r.ProduitId, r.NomProduit, r.ClientNom, r.Telephone, r.Qte, r.DateDemande, r.Statut, statById)).ToList<CommandeClientEntry>();
				}
			}
			return result;
		}
	}
}
