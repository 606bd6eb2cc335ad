/*
 * Builds the list of targets a mobile client can choose for imported labels, each group gated by a
 * permission of the calling employee: open inventories, a new regularisation, and regularisations
 * from the last seven days. Permission checks go through the factory, while the queries share one
 * context. The AI quota read from the portal is appended to the result.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

public class VignettesCiblesHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    private readonly PortalIaClient _ia;
    /// <summary>
    /// Day count for the regularisation window, measured back from today's midnight.
    /// </summary>
    private const int JoursRegularisations = 7;

    public VignettesCiblesHandler(Func<AppDbContext> dbFactory, PortalIaClient ia)
    {
        _dbFactory = dbFactory;
        _ia = ia;
    }

    public string Methode => "vignettes.cibles";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var cibles = new List<CibleVignettesDto>();
        using var db = _dbFactory();

        if (await GardePermission.AccordeAsync(_dbFactory, requete.EmployeId, "Inventaires", "Valider", ct))
        {
            var ouverts = await db.Set<InventairesSet>().AsNoTracking()
                .Where(i => i.DateCloture == null)
                .OrderByDescending(i => i.DateOuverture)
                .Select(i => new { i.Id, i.DateOuverture })
                .ToListAsync(ct);
            // Open inventories come newest first, with one extra query each, and only the first
            // linked entry is used; an inventory without an entry gives a null entry id and a
            // count of 0.
            foreach (var inv in ouverts)
            {
                var entree = await db.Set<EntreeInventaireSet>().AsNoTracking()
                    .Where(e => e.InventairesSetId == inv.Id)
                    .Select(e => new { e.Id, NbLignes = e.LigneEntrees.Count })
                    .FirstOrDefaultAsync(ct);
                cibles.Add(new CibleVignettesDto("inventaire", entree?.Id, inv.Id,
                    $"Inventaire du {inv.DateOuverture:dd/MM/yyyy}", "Les lots importés sont comptés dans l'inventaire.", entree?.NbLignes ?? 0));
            }
        }

        if (await GardePermission.AccordeAsync(_dbFactory, requete.EmployeId, "RegularisationSetJournal", "Create", ct))
        {
            // The null ids and zero count mark a regularisation that does not exist yet.
            cibles.Add(new CibleVignettesDto("regularisation", null, null, "Nouvelle régularisation", "Créée à l'importation.", 0));
        }

        if (await GardePermission.AccordeAsync(_dbFactory, requete.EmployeId, "RegularisationSetJournal", "Update", ct))
        {
            // If today is the 15th, depuis is the 8th at 00:00, so entries from the 8th onward
            // qualify, and at most the 20 newest are kept.
            var depuis = DateTime.Now.Date.AddDays(-JoursRegularisations);
            var regul = await db.Set<EntreeRegularisationSet>().AsNoTracking()
                .Where(r => r.DateEntree >= depuis)
                .OrderByDescending(r => r.DateEntree)
                .Select(r => new { r.Id, r.DateEntree, r.Motif, NbLignes = r.LigneEntrees.Count })
                .Take(20)
                .ToListAsync(ct);
            cibles.AddRange(regul.Select(r => new CibleVignettesDto("regularisation", r.Id, null,
                $"Régularisation n° {r.Id} du {r.DateEntree:dd/MM/yyyy}",
                string.IsNullOrWhiteSpace(r.Motif) ? null : r.Motif, r.NbLignes)));
        }

        var quota = await _ia.LireQuotaAsync(ct);
        // When the quota read returns null, both quota and usage are reported as 0.
        return new VignettesCiblesDto(cibles, new QuotaIaMobileDto(quota?.Quota ?? 0, quota?.Utilise ?? 0));
    }
}
