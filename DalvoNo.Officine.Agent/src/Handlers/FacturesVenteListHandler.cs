using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Recherche;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// <c>facturesVente.list</c> — la page paginée des facturations de vente (sorties de vente libre) du
/// <b>journal</b> : période (<see cref="FactureVenteSet.DateFacture"/> — bornes en <c>DateTime</c>),
/// recherche (numéro de facture ou nom du client), critères avancés du registre <c>factures-vente</c>,
/// puis la pagination (triées par date décroissante). Chaque ligne projette la facture : le client et
/// l'agent (nom composé, repli « Admin » si absent), les montants — dont le montant réglé, TTC + timbre,
/// dérivé à la projection —, le mode de règlement et l'état d'impression. <c>AsNoTracking</c>.
/// </summary>
public class FacturesVenteListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public FacturesVenteListHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "facturesVente.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // Les totaux ne sont rendus que si le poste a la permission de voir les totaux des sorties.
        var afficherTotaux = await GardePermission.VoitTotauxSortiesAsync(_dbFactory, requete.EmployeId, ct);
        // A missing payload deserializes "null" and falls back to default request values.
        var periode = JsonSerializer.Deserialize<PeriodeJournalRequest>(requete.PayloadJson ?? "null", WireJson.Options)
            ?? new PeriodeJournalRequest();
        // Page size is held between 1 and 200 and the page is at least 1, so a zero, negative or
        // oversized request still returns a bounded page.
        var taille = Math.Clamp(periode.TaillePage, 1, JournalConventions.TaillePageMax);
        var page = Math.Max(1, periode.Page);
        using var db = _dbFactory();
        var q = db.Set<FactureVenteSet>().AsNoTracking();
        // Advanced criteria are applied before the date and search filters; all are combined with
        // AND.
        q = RechercheAvancee.Appliquer(q, RechercheRegistry.Definitions("factures-vente"), periode.CriteresJson);
        if (periode.Du is { } du) { var d0 = du.ToDateTime(TimeOnly.MinValue); q = q.Where(f => f.DateFacture >= d0); }
        // TimeOnly.MaxValue makes the upper bound inclusive of the whole end day, up to its last
        // tick; Du starts at midnight.
        if (periode.Au is { } au) { var d1 = au.ToDateTime(TimeOnly.MaxValue); q = q.Where(f => f.DateFacture <= d1); }
        if (!string.IsNullOrWhiteSpace(periode.Recherche))
        {
            var r = periode.Recherche.Trim();
            q = q.Where(f => f.NumeroFacture.Contains(r) || f.NomClient.Contains(r));
        }
        // Counted after every filter but before ordering and paging, so the total covers all
        // matching invoices, not just this page.
        var total = await q.CountAsync(ct);
        var items = await q.OrderByDescending(f => f.DateFacture).Skip((page - 1) * taille).Take(taille)
            .Select(f => new
            {
                f.Id, f.NumeroFacture, f.DateFacture, f.NomClient, f.SortieVenteLibreId,
                Agent = f.Employe != null ? f.Employe.Nom + " " + f.Employe.Prenom : "Admin",
                f.MontantHT, f.MontantTVA, f.MontantTTC, f.MontantTimbre, f.ModeReglement, f.IsImprimee
            })
            .ToListAsync(ct);
        // Les lignes de vente ne sont chargées que sur demande explicite (AvecLignes), par lot pour la page.
        var lignesParVente = periode.AvecLignes
            ? await JournauxVentes.LignesParVenteAsync(db, items.Select(x => x.SortieVenteLibreId).ToList(), ct)
            : null;
        // Montant réglé = TTC + timbre, computed in memory after the query; e.g. TTC 1 200,00 and
        // timbre 10,00 give 1 210,00. With AvecLignes, a sale with no loaded lines gets an empty
        // list, so null means only that lines weren't requested.
        var brut = new PageJournal<FactureVenteJournalDto>(
            items.Select(x => new FactureVenteJournalDto(x.Id, x.NumeroFacture, x.DateFacture, x.NomClient, x.Agent,
                x.MontantHT, x.MontantTVA, x.MontantTTC, x.MontantTimbre,
                x.MontantTTC + x.MontantTimbre, $"{x.ModeReglement}", x.IsImprimee,
                lignesParVente is null ? null : lignesParVente.GetValueOrDefault(x.SortieVenteLibreId) ?? [])).ToList(),
            total, page, taille, DateTime.UtcNow);
        // Without the permission read first, totals are masked from the built page before it is
        // returned.
        return MasqueTotaux.Selon(brut, afficherTotaux, MasqueTotaux.SansTotaux);
    }
}
