using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Recherche;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// <c>lotsSorties.list</c> : journal de toutes les lignes de sortie (tous canaux), comme l'écran
/// « Lots sorties » du poste ; totaux masqués pour qui ne les voit pas.
/// </summary>
public class LotsSortiesListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> dbFactory;
    public LotsSortiesListHandler(Func<AppDbContext> dbFactory) => this.dbFactory = dbFactory;
    public string Methode => "lotsSorties.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var voitTotaux = await GardePermission.VoitTotauxSortiesAsync(dbFactory, requete.EmployeId, ct);
        var f = System.Text.Json.JsonSerializer.Deserialize<PeriodeJournalRequest>(string.IsNullOrWhiteSpace(requete.PayloadJson) ? "null" : requete.PayloadJson, WireJson.Options)
                ?? new PeriodeJournalRequest();
        var taille = Math.Clamp(f.TaillePage, 1, JournalConventions.TaillePageMax);
        var page = Math.Max(1, f.Page);
        using var db = dbFactory();
        var q = RechercheAvancee.Appliquer(db.Set<LigneSortieSet>().AsNoTracking(), RechercheRegistry.Definitions("lots-sorties"), f.CriteresJson);
        if (f.Du.HasValue) { var d = f.Du.Value.ToDateTime(TimeOnly.MinValue); q = q.Where(l => l.Sortie.Date >= d); }
        if (f.Au.HasValue) { var a = f.Au.Value.ToDateTime(TimeOnly.MaxValue); q = q.Where(l => l.Sortie.Date <= a); }
        if (!string.IsNullOrWhiteSpace(f.Recherche))
        {
            var rech = f.Recherche.Trim();
            q = q.Where(l => l.LigneEntreesSet.Produit.NomCommercial.Contains(rech) || l.LigneEntreesSet.CodeBarre.Contains(rech)
                || l.LigneEntreesSet.Lot.Contains(rech));
        }

        var total = await q.CountAsync(ct);
        var lignes = await q.OrderByDescending(l => l.Id).Skip((page - 1) * taille).Take(taille)
            .Select(l => new LotSortieJournalDto(
                l.Id, l.Sortie.Date,
                l.Sortie is SortieVenteChifaSet ? "CHIFA" : l.Sortie is Preparation ? "Préparation"
                    : l.Sortie is SortieVenteLibreSet ? "Vente libre" : "Autre",
                l.Sortie is SortieVenteSetBase && ((SortieVenteSetBase)l.Sortie).ClientSet != null
                    ? ((SortieVenteSetBase)l.Sortie).ClientSet.Nom + " " + ((SortieVenteSetBase)l.Sortie).ClientSet.Prenom : "",
                l.Sortie.EmployeSet != null ? l.Sortie.EmployeSet.Nom + " " + l.Sortie.EmployeSet.Prenom : "Admin",
                l.LigneEntreesSet.Produit.NomCommercial, l.LigneEntreesSet.CodeBarre, l.LigneEntreesSet.Lot,
                l.LigneEntreesSet.Expiration.HasValue ? DateOnly.FromDateTime(l.LigneEntreesSet.Expiration.Value) : null,
                l.Qte, l.IsVrac, l.QteUnites, l.PrixVente, l.TotalVente,
                l.Sortie is SortieVenteChifaSet, l.LigneEntreesSet.ProduitId,
                l.Sortie is SortieVenteChifaSet && ((SortieVenteChifaSet)l.Sortie).IsInstance,
                l.Sortie is SortieVenteChifaSet && ((SortieVenteChifaSet)l.Sortie).IsInstanceReglee,
                l.PrixAchat, l.Marge, l.TotalMajoration, l.NumeroOrdreOrdonnancier))
            .ToListAsync(ct);
        return MasqueTotaux.Selon(new PageJournal<LotSortieJournalDto>(lignes, total, page, taille, DateTime.UtcNow),
            voitTotaux, MasqueTotaux.SansTotaux);
    }
}
