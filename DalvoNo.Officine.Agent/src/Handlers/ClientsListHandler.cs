using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Clients.Notes;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Liste paginée et filtrée des clients pour le poste fixe — lecture seule, même
/// requête que l'écran. Filtre texte optionnel sur nom, prénom, NSS ou téléphone,
/// mode AsNoTracking.
/// </summary>
public class ClientsListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public ClientsListHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "clients.list";

    public async Task<object> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A missing payload becomes an empty string, which makes the deserializer throw; a literal
        // JSON null yields the default request of page 1, 50 rows, no search.
        var demande = JsonSerializer.Deserialize<ClientsListRequest>(
            requete.PayloadJson ?? "", WireJson.Options) ?? new ClientsListRequest(null, 1, JournalConventions.TaillePageDefaut, null);

        // Page size is kept within 1 to 200, so a request for 0 gets 1 row and a request for 1000
        // gets 200.
        var taillePage = Math.Clamp(demande.TaillePage, 1, JournalConventions.TaillePageMax);
        // Numéro de page à partir de 1 — quelle que soit la saisie
        var page = Math.Max(1, demande.Page);

        await using var db = _dbFactory();
        IQueryable<ClientSet> requeteDb = db.Set<ClientSet>().AsNoTracking();
        if (!string.IsNullOrWhiteSpace(demande.Recherche))
        {
            // The term is trimmed before matching, so surrounding spaces typed at the workstation
            // never prevent a match.
            var terme = demande.Recherche.Trim();
            requeteDb = requeteDb.Where(c =>
                c.Nom.Contains(terme)
                || c.Prenom.Contains(terme)
                || c.NSS != null && c.NSS.Contains(terme)
                || c.Telephone != null && c.Telephone.Contains(terme));
        }

        // Filtres avancés côté poste fixe — même DSL que l'écran.
        requeteDb = Recherche.RechercheAvancee.Appliquer(
            requeteDb, Recherche.RechercheRegistry.Definitions("clients"), demande.CriteresJson);

        // Nombre total — calculé sur la requête non paginée
        var total = await requeteDb.CountAsync(ct);

        // Tri ID décroissant
        var elements = await requeteDb
            .OrderByDescending(c => c.Id)
            .Skip((page - 1) * taillePage)
            .Take(taillePage)
            .Select(c => new ClientJournalDto(
                c.Id,
                c.Nom,
                c.Prenom,
                c.DateNaissance,
                c.NSS,
                c.Rang,
                c.Telephone,
                c.Email,
                c.Solde,
                c.IsTiersPayant,
                c.Actif,
                0))
            .ToListAsync(ct);

        // Compteur de notes par client — via le dépôt, ids bindés depuis liste typée
        try
        {
            // Note counts come from a second query over only the ids of this page, so at most
            // taillePage ids are sent.
            var notesRepo = new ClientNotesRepository(_dbFactory);
            var ids = new List<int>();
            ids.AddRange(elements.Select(l => l.Id));
            var compteurs = await notesRepo.CompterParClientsAsync(ids);
            // An empty count map leaves every NbNotes at the 0 set in the projection, avoiding a
            // needless copy of the list.
            if (compteurs.Count > 0)
            {
                // Clients without notes are absent from the map and GetValueOrDefault gives them
                // 0.
                elements = elements.Select(l => l with { NbNotes = compteurs.GetValueOrDefault(l.Id) }).ToList();
            }
        }
        catch
        {
            // Table client_notes absente (schéma pas appliqué) — nb_notes reste 0.
        }

        // Total counts every matching row, not just this page, so the caller can compute the page
        // count.
        return new PageJournal<ClientJournalDto>(elements, total, page, taillePage, DateTime.UtcNow);
    }
}
