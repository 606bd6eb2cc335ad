using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Models.SyncMirror;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using DalvoNo.Modules.Configurations.Parametres.Services;
using DalvoNo.Modules.Core.Services;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>Contrôle des précautions DCI (assistance au choix) pour une vente en cours.</summary>
/// <remarks>L'agent ne fait QU'AFFICHER : c'est une vigilance clinique, pas un blocage.
/// Seuls les lots ayant au moins une précaution sont renvoyés.</remarks>
public class VenteControleDciHandler : IAgentHandler
{
    private readonly Func<AppDbContext> dbFactory;

    public VenteControleDciHandler(Func<AppDbContext> dbFactory) => this.dbFactory = dbFactory;

    public string Methode => "vente.controleDci";

    /// <summary>Exige la permission de création dans le journal des ventes avant de contrôler les précautions.</summary>
    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var req = JsonSerializer.Deserialize<ControleDciRequest>(requete.PayloadJson ?? "", WireJson.Options)
                  ?? throw new ArgumentException("Charge utile absente pour vente.controleDci.");

        // The permission check runs before any lot lookup, so a refused employee learns nothing
        // about the lots.
        await GardePermission.ExigerAsync(this.dbFactory, requete.EmployeId, "JournalVentes", "Create", ct);

        // Duplicate lot ids are collapsed so each lot yields at most one precautions entry; an
        // empty list returns empty results without opening a context or querying.
        var ids = req.LigneEntreeIds.Distinct().ToList();
        if (ids.Count == 0)
            return new ControleDciDto(Array.Empty<InteractionVenteDto>(), Array.Empty<PrecautionsLotDto>());

        using var db = this.dbFactory();

        // Inner joins drop any lot whose product is not an SPMedicament or whose medicament has no
        // matching DCI, so such lots get no precautions rather than an error.
        var rows = await (from le in db.Set<LigneEntreeSet>().AsNoTracking()
                          where ids.Contains(le.Id)
                          join m in db.Set<SPMedicament>() on le.ProduitId equals m.Id
                          join d in db.Set<DCI>() on m.DCIId equals d.Id
                          select new
                          {
                              Id = le.Id,
                              Grossesse = d.Grossesse,
                              Allaitement = d.Allaitement,
                              Pediatrie = d.Pediatrie,
                              SujetAge = d.SujetAge,
                              InteractionsAlcool = d.InteractionsAlcool,
                              InsuffisanceRenale = d.InsuffisanceRenale,
                              InsuffisanceHepatique = d.InsuffisanceHepatique,
                          })
            .ToListAsync(ct);

        // Lots whose DCI produces no precaution are filtered out, so the response only lists lots
        // needing a warning.
        var precautions = rows
            .Select(x => new PrecautionsLotDto(x.Id, PrecautionsDci.Pour(x.Grossesse, x.Allaitement, x.Pediatrie, x.SujetAge, x.InteractionsAlcool, x.InsuffisanceRenale, x.InsuffisanceHepatique)))
            .Where(p => p.Precautions.Count > 0)
            .ToList();

        // Alerte d'interaction médicamenteuse par DCI sur les lots du panier courant,
        // seulement si le paramètre est activé et que la formule de l'officine l'inclut.
        IReadOnlyList<InteractionVenteDto> interactions = Array.Empty<InteractionVenteDto>();
        // Both the pharmacy setting and the formula must allow interactions; a null cached
        // parameter set counts as disabled.
        if (ParametresCache.Current?.AfficherInteractionsDci == true && FormuleOfficine.Inclut("interactions-dci"))
        {
            // Each entry lot becomes a free-sale line with quantity 1 so the journal's interaction
            // detection can run on the basket before any real sale line exists.
            var lignesSortie = (await db.Set<LigneEntreeSet>().AsNoTracking()
                    .Include(l => l.Produit).Where(l => ids.Contains(l.Id)).ToListAsync(ct))
                .Select<LigneEntreeSet, LigneSortieSet>(l => new LigneSortieLibreSet { LigneEntreesSet = l, Qte = 1 });
            interactions = await InteractionsDciJournal.DetecterAsync(db, 0, lignesSortie, ct);
        }

        return new ControleDciDto(interactions, precautions);
    }
}
