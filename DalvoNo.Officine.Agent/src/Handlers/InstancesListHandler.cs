/*
 * Serves the "instances.list" agent method, which returns one page of instance sales for a
 * journal. It first checks whether the employee may see totals. It then reads the filter and
 * paging request from the JSON payload and filters instance sales by search criteria, settled
 * state, overdue state, a date range and free text. It counts every match, loads the requested
 * page newest first, and can add the sale lines of the sales on that page. It adds a voice-note
 * count for each sale, builds the page result, and applies the totals check to that page before
 * returning it.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Recherche;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

public class InstancesListHandler : IAgentHandler
{
    /// <summary>
    /// Each call returns a new context; the query context is disposed at the end of ExecuterAsync,
    /// and the factory is also passed to the totals check.
    /// </summary>
    private readonly Func<AppDbContext> fabriqueDb;
    public InstancesListHandler(Func<AppDbContext> dbFactory) { this.fabriqueDb = dbFactory; }

    public string Methode => "instances.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // The result is only used at the end, where it is applied to the finished page together
        // with MasqueTotaux.SansTotaux.
        var voit = await GardePermission.VoitTotauxSortiesAsync(fabriqueDb, requete.EmployeId, ct);
        // An empty payload, or JSON that deserializes to null, falls back to a default request.
        var req = (string.IsNullOrEmpty(requete.PayloadJson) ? null
                  : System.Text.Json.JsonSerializer.Deserialize<InstancesListRequest>(requete.PayloadJson, DalvoNo.Portal.Contracts.WireJson.Options))
                  ?? new InstancesListRequest();
        // For example, a page size of 0 becomes 1, and any size above TaillePageMax is capped. A
        // page of 0 or below becomes 1.
        var taille = Math.Clamp(req.TaillePage, 1, JournalConventions.TaillePageMax);
        var page = Math.Max(1, req.Page);

        using var db = fabriqueDb();
        // Base « instance » : sorties de type instance (la gestion des instances se concentre ici).
        var q = db.Set<SortieVenteChifaSet>().AsNoTracking().Where(s => s.IsInstance);
        q = RechercheAvancee.Appliquer(q, RechercheRegistry.Definitions("instances"), req.CriteresJson);
        // Settled instances are left out unless the request asks for them.
        if (!req.InclureReglees) q = q.Where(s => !s.IsInstanceReglee);
        if (req.SeulementEchues)
        {
            var aujourdhui = DateTime.Today;
            // The comparison is strict, so a sale due today is not overdue. Sales with no due date
            // are never matched.
            q = q.Where(s => s.DateEcheance != null && s.DateEcheance < aujourdhui);
        }
        if (req.Du is { } du)
        {
            // Midnight of the start day makes the lower bound include the whole day.
            var dt = du.ToDateTime(TimeOnly.MinValue);
            q = q.Where(s => s.Date >= dt);
        }
        if (req.Au is { } au)
        {
            // Borne de fin inclusive (23:59:59.9999).
            var dt = au.ToDateTime(TimeOnly.MaxValue);
            q = q.Where(s => s.Date <= dt);
        }
        if (!string.IsNullOrWhiteSpace(req.Recherche))
        {
            var s0 = req.Recherche.Trim();
            // The trimmed text is matched against the client's surname, first name or NSS, the
            // employee's name, or the invoice number.
            q = q.Where(s =>
                (s.ClientSet != null && (s.ClientSet.Nom.Contains(s0) || s.ClientSet.Prenom.Contains(s0)
                                         || (s.ClientSet.NSS != null && s.ClientSet.NSS.Contains(s0))))
                || (s.EmployeSet != null && (s.EmployeSet.Nom.Contains(s0) || s.EmployeSet.Prenom.Contains(s0)))
                || s.NumeroFacture.Contains(s0));
        }

        // The count runs before paging, so the total covers every match. For example, page 3 with
        // a size of 20 skips the first 40 rows of the newest-first order.
        var total = await q.CountAsync(ct);
        // Projection sans navigation — le journal n'a besoin que des en-têtes.
        var en = await q.OrderByDescending(s => s.Date)
            .Skip((page - 1) * taille).Take(taille)
            .Select(s => new
            {
                s.Id, s.Date,
                Client = s.ClientSet != null ? s.ClientSet.Nom + " " + s.ClientSet.Prenom : null,
                Nss = s.ClientSet != null ? s.ClientSet.NSS : null,
                Telephone = s.ClientSet != null ? s.ClientSet.Telephone : null,
                Employe = s.EmployeSet != null ? s.EmployeSet.Nom + " " + s.EmployeSet.Prenom : null,
                s.TotalNet, s.TotalTrAssure, s.DatePrevueSignature, s.DateEcheance,
                s.MotifsInstance, s.IsDepannage, s.IsManqueCachetMedecin, s.IsManqueCachetHopital,
                s.HasRature, s.IsInstanceReglee,
                AProduitsManquants = s.ProduitsManquants.Any()
            })
            .ToListAsync(ct);

        // Lignes de vente des instances affichées — uniquement si demandé.
        var ids = en.Select(x => x.Id).ToList();
        Dictionary<int, List<VenteLigneDto>>? lignesParInstance = null;
        // No line query is made when the page is empty or lines were not requested.
        if (req.AvecLignes && ids.Count > 0)
        {
            var lignes = await db.Set<LigneSortieSet>().AsNoTracking()
                .Include(l => l.LigneEntreesSet).ThenInclude(le => le.Produit)
                .Where(l => ids.Contains(l.SortieId))
                .OrderBy(l => l.Id)
                .ToListAsync(ct);
            // Lines keep their Id order within each sale because GroupBy preserves the source
            // order.
            lignesParInstance = lignes
                .GroupBy(l => l.SortieId)
                .ToDictionary(g => g.Key, g => g.Select(JournauxVentes.VersLigneDto).ToList());
        }

        // Pastille de notes vocales : un compteur par sortie (absent si aucune note).
        Dictionary<int, int>? notesParInstance;
        // If the count lookup fails, an empty map is used, so every sale gets a count of 0 from
        // GetValueOrDefault.
        try
        {
            notesParInstance = await new DalvoNo.Modules.Sorties.Instances.VoiceNotes.VoiceNoteRepository()
                .CountBySortiesAsync(ids);
        }
        catch
        {
            // Non critique : un compteur absent laisse simplement la pastille vide.
            notesParInstance = new Dictionary<int, int>();
        }

        // Lines are null when they were not requested, and an empty list when requested but none
        // exist. A blank phone number becomes null.
        var items = en.Select(x => new InstanceJournalDto(x.Id, x.Date, x.Client, x.Nss, x.Employe, x.TotalNet,
            x.TotalTrAssure, x.DatePrevueSignature, x.DateEcheance, x.MotifsInstance,
            x.IsDepannage, x.IsManqueCachetMedecin, x.IsManqueCachetHopital, x.HasRature, x.IsInstanceReglee,
            x.AProduitsManquants,
            string.IsNullOrWhiteSpace(x.Telephone) ? null : x.Telephone.Trim(),
            req.AvecLignes ? (lignesParInstance?.GetValueOrDefault(x.Id) ?? new List<VenteLigneDto>())
                           : null,
            notesParInstance.GetValueOrDefault(x.Id))).ToList();
        var pageDto = new PageJournal<InstanceJournalDto>(items, total, page, taille, DateTime.UtcNow);
        return MasqueTotaux.Selon(pageDto, voit, MasqueTotaux.SansTotaux);
    }
}
