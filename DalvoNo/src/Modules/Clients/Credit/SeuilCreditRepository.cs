using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Clients.Credit;

/// <summary>
/// Lecture du seuil de crédit d'un client. Pur accès données, sans dépendance UI.
/// </summary>
public sealed class SeuilCreditRepository
{
	private readonly Func<DbContext> _dbFactory;

	public SeuilCreditRepository(Func<DbContext> dbFactory)
	{
		_dbFactory = dbFactory;
	}

	/// <summary>
	/// Lit le seuil + solde courant d'un client, et la contribution d'une sortie spécifique si fournie
	/// (sortieId ≤ 0 → nouvelle sortie en cours de saisie, contribution 0).
	/// </summary>
	public async Task<SituationCredit?> LireAsync(int clientId, int sortieId, CancellationToken ct = default)
	{
		using var db = _dbFactory();

		// 1) Seuil + solde + nom du client
		var client = await db.Set<ClientSet>()
			.AsNoTracking()
			.Where(c => c.Id == clientId)
			.Select(c => new { c.Nom, c.Prenom, c.SeuilCredit, c.Solde })
			.FirstOrDefaultAsync(ct);

		// An unknown client yields null rather than a zero situation, so callers can tell it
		// apart.
		if (client == null)
			return null;

		// 2) Contribution de la sortie courante
		decimal contribution = 0m;
		// Ids of zero or below mean a sale still being entered, so the contribution stays zero and
		// no sale lookup runs.
		if (sortieId > 0)
		{
			// Vente libre
			var libre = await db.Set<SortieVenteLibreSet>()
				.AsNoTracking()
				.Where(s => s.Id == sortieId && s.ClientSetId == clientId)
				.Select(s => new { s.TotalNet, s.Versement })
				.FirstOrDefaultAsync(ct);
			// A sale id is looked up as over-the-counter first, then as an insurance-card sale;
			// both filter on the client so another client's sale adds nothing.
			if (libre != null)
				contribution = SeuilCreditClient.ContributionAuSolde(libre.TotalNet, libre.Versement, instanceEnAttente: false);
			else
			{
				// Vente Chifa (instance non réglée comprise)
				var chifa = await db.Set<SortieVenteChifaSet>()
					.AsNoTracking()
					.Where(s => s.Id == sortieId && s.ClientSetId == clientId)
					.Select(s => new { s.TotalNet, s.Versement, s.IsInstance, s.IsInstanceReglee })
					.FirstOrDefaultAsync(ct);
				if (chifa != null)
				{
					// An insurance-card sale counts as an instance only while its instance is
					// still unsettled; once settled it contributes like an ordinary sale.
					var isInstance = chifa.IsInstance && !chifa.IsInstanceReglee;
					contribution = SeuilCreditClient.ContributionAuSolde(chifa.TotalNet, chifa.Versement, isInstance);
				}
			}
		}

		// Trim drops the stray space when either name part is empty.
		var nom = $"{client.Nom} {client.Prenom}".Trim();
		return new SituationCredit(nom, client.SeuilCredit, client.Solde, contribution);
	}
}
