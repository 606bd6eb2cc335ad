/*
 * Answers "soldesFournisseurs.list" with a page of suppliers whose Solde is above zero, sorted by
 * name. The payload gives the advanced criteria, a name filter and the paging values. The full
 * filtered set is counted first, then one page is projected into rows with purchases, payments and
 * balance.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Recherche;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>"Soldes" fournisseurs — encours fournisseur AVEC solde &gt; 0. Colonnes journal
/// <c>TotalAchats/TotalPayements/Solde</c>. Recherche avancée (type soldes-fournisseurs) + texte.</summary>
public class SoldesFournisseursListHandler(Func<AppDbContext> dbFactory) : IAgentHandler
{
    public string Methode => "soldesFournisseurs.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var d = System.Text.Json.JsonSerializer.Deserialize<SimpleJournalRequest>(requete.PayloadJson ?? "", WireJson.Options)
                ?? new SimpleJournalRequest();
        // Same bounds as the other journals: the size is kept within 1..TaillePageMax, and the
        // page is at least 1.
        int taille = Math.Clamp(d.TaillePage, 1, JournalConventions.TaillePageMax);
        int page   = Math.Max(1, d.Page);

        using var ctx = dbFactory();
        IQueryable<FournisseurSet> q = ctx.Set<FournisseurSet>().AsNoTracking()
            .Where(f => f.Solde > 0);                              // encours fournisseur uniquement
        q = RechercheAvancee.Appliquer(q, RechercheRegistry.Definitions("soldes-fournisseurs"), d.CriteresJson);
        if (!string.IsNullOrWhiteSpace(d.Recherche))
        {
            var txt = d.Recherche.Trim();
            q = q.Where(f => f.Nom.Contains(txt));
        }

        int total = await q.CountAsync(ct);
        // Adding Id after Nom gives suppliers with the same name a fixed order. Without it, such
        // rows could repeat or go missing between pages.
        List<FournisseurSoldeJournalDto> lignes = await q
            .OrderBy(f => f.Nom).ThenBy(f => f.Id)
            .Skip((page - 1) * taille)
            .Take(taille)
            .Select(f => new FournisseurSoldeJournalDto(f.Id, f.Nom, f.TotalAchats, f.TotalPayements, f.Solde))
            .ToListAsync(ct);

        return new PageJournal<FournisseurSoldeJournalDto>(lignes, total, page, taille, DateTime.UtcNow);
    }
}
