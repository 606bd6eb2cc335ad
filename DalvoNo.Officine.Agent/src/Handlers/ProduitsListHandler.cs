/*
 * Answers the "produits.list" agent request with one page of the product catalogue. It reads
 * paging and filters from the JSON payload, builds a read-only query over every product kind, then
 * applies advanced criteria and a free-text search. The same filtered query gives the total count
 * and the sorted page, so the total matches what is paged. Each row gets a type label and a maker
 * name, and the result is wrapped with the current UTC time.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Recherche;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>Handler "produits.list" — catalogue produits paginé (lecture seule).</summary>
public class ProduitsListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    public ProduitsListHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "produits.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A blank payload is turned into the JSON "null", which deserializes to null and falls
        // back to page 1 at the default size.
        var req = System.Text.Json.JsonSerializer.Deserialize<SimpleJournalRequest>(
                      string.IsNullOrWhiteSpace(requete.PayloadJson) ? "null" : requete.PayloadJson, WireJson.Options)
                  ?? new SimpleJournalRequest(null, 1, JournalConventions.TaillePageDefaut, null);
        // A size of 0 becomes 1, and a size above the maximum is capped.
        int taille = Math.Clamp(req.TaillePage, 1, JournalConventions.TaillePageMax);
        // Pages below 1 become 1, so the Skip below is never negative.
        int page = Math.Max(1, req.Page);

        using var db = _dbFactory();

        // Produits simples : médicaments + parapharmacie + ingrédients — fabricant résolu via la nav
        // du type dérivé (pas d'Include sur la base TPH, qui ferait une jointure « sélectionne tout »).
        IQueryable<ProduitSet> q = db.Set<ProduitSet>().AsNoTracking();
        q = RechercheAvancee.Appliquer(q, RechercheRegistry.Definitions("produits"), req.CriteresJson);
        if (!string.IsNullOrWhiteSpace(req.Recherche))
        {
            string r = req.Recherche.Trim();
            q = q.Where(p => p.NomCommercial.Contains(r) || p.CodeBarre.Contains(r));
        }

        int total = await q.CountAsync(ct);
        // Ordering by Id after the name keeps the order stable when names are equal, so pages
        // neither overlap nor skip rows. For example, page 3 with size 20 skips 40 rows.
        var items = await q.OrderBy(p => p.NomCommercial).ThenBy(p => p.Id).Skip((page - 1) * taille).Take(taille)
            .Select(p => new
            {
                p.Id,
                p.NomCommercial,
                p.CodeBarre,
                p.QteStock,
                Type = p is SPMedicament ? "Médicament" : p is ParapharmacieSet ? "Parapharmacie" : "Ingrédient",
                Fabricant = p is SPMedicament ? ((SPMedicament)p).Fabricant.Nom
                    : p is ParapharmacieSet ? ((ParapharmacieSet)p).Fabricant.Nom
                    : ((IngredientPreparationSet)p).FabricantNav.Nom
            }).ToListAsync(ct);

        return new PageJournal<ProduitCatalogueDto>(
            items.Select(x => new ProduitCatalogueDto(x.Id, x.NomCommercial, x.CodeBarre, x.QteStock, x.Type, x.Fabricant)).ToList(),
            total, page, taille, DateTime.UtcNow);
    }
}
