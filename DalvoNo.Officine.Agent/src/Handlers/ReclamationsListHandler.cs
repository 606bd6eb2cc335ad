/*
 * Serves the "reclamations.list" agent method. It reads optional filters from the JSON payload and
 * loads supplier entries through the repository. Claims on the entry and on each of its lines
 * become one flat list of ReclamationDto rows. That list is filtered by settled state, date range
 * and search text, sorted newest first, and returned one page at a time together with the total
 * count.
 */
using System.Text.Json;
using Prism.Ioc;
using DalvoNo.Core;
using DalvoNo.Models;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using DalvoNo.Modules.Stock.EntreesFournisseurs;
using System.Linq;

namespace DalvoNo.Officine.Agent.Handlers;

public class ReclamationsListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public ReclamationsListHandler(Func<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public string Methode => "reclamations.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // An empty payload, or JSON that deserializes to null, falls back to the defaults:
        // unsettled claims only, page 1 and the default page size.
        var req = (string.IsNullOrWhiteSpace(requete.PayloadJson)
                      ? null
                      : JsonSerializer.Deserialize<ReclamationsListRequest>(requete.PayloadJson, WireJson.Options))
                  ?? new ReclamationsListRequest(FiltreReclamations.NonReglees, null, null, null, 1, JournalConventions.TaillePageDefaut, null);

        // A page size of 0 becomes 1, and anything above TaillePageMax is capped; a page number
        // below 1 becomes 1.
        int taille = Math.Clamp(req.TaillePage, 1, JournalConventions.TaillePageMax);
        int page = Math.Max(1, req.Page);

        var repo = new EntreeFournisseurRepository(() => _dbFactory());
        var entrees = await repo.GetReclamationsAsync(null);

        // Mapper les entités en DTOs
        var lignesReclamations = new List<ReclamationDto>();

        foreach (var entree in entrees)
        {
            // The supplier name falls back to "N/A", so supplier search can still match that text.
            string nomFournisseur = entree.Fournisseur?.Nom ?? "N/A";

            // 1. Réclamation au niveau de l'entrée
            if (!string.IsNullOrEmpty(entree.Reclamation))
            {
                // An entry-level claim has a null line id, which tells it apart from line rows of
                // the same entry.
                lignesReclamations.Add(new ReclamationDto(
                    entree.Id,
                    null,
                    PorteeReclamation.Entree,
                    entree.DateEntree,
                    entree.Numero,
                    nomFournisseur,
                    entree.Reclamation,
                    entree.QteReclamation,
                    null,
                    entree.IsReclamationRegle
                ));
            }

            // 2. Réclamation au niveau des lignes
            IEnumerable<LigneEntreeSet> lignes = entree.LigneEntrees ?? Enumerable.Empty<LigneEntreeSet>();
            foreach (var ligne in lignes)
            {
                if (!string.IsNullOrEmpty(ligne.Reclamation))
                {
                    string? nomProduit = ligne.Produit?.NomCommercial;
                    // The product label is "name (barcode)" when a commercial name exists, and the
                    // bare barcode otherwise.
                    lignesReclamations.Add(new ReclamationDto(
                        entree.Id,
                        ligne.Id,
                        PorteeReclamation.Ligne,
                        entree.DateEntree,
                        entree.Numero,
                        nomFournisseur,
                        ligne.Reclamation,
                        ligne.QteReclamation,
                        nomProduit != null ? $"{nomProduit} ({ligne.CodeBarre})" : ligne.CodeBarre,
                        ligne.IsReclamationRegle
                    ));
                }
            }
        }

        // Filtrage
        IEnumerable<ReclamationDto> filtre = req.Filtre switch
        {
            FiltreReclamations.NonReglees => lignesReclamations.Where(e => !e.EstReglee),
            FiltreReclamations.Reglees => lignesReclamations.Where(e => e.EstReglee),
            _ => lignesReclamations
        };

        // Only the calendar day is compared, so an "Au" date includes claims from any time on that
        // day.
        if (req.Du is { } du)
            filtre = filtre.Where(e => DateOnly.FromDateTime(e.DateEntree) >= du);

        if (req.Au is { } au)
            filtre = filtre.Where(e => DateOnly.FromDateTime(e.DateEntree) <= au);

        if (!string.IsNullOrWhiteSpace(req.Recherche))
        {
            var q = req.Recherche.Trim();
            // The trimmed query matches the number, supplier or claim text, ignoring case.
            filtre = filtre.Where(e =>
                (e.Numero != null && e.Numero.Contains(q, StringComparison.OrdinalIgnoreCase)) ||
                (e.Fournisseur != null && e.Fournisseur.Contains(q, StringComparison.OrdinalIgnoreCase)) ||
                e.Reclamation.Contains(q, StringComparison.OrdinalIgnoreCase));
        }

        // The filters run here, and the count of this full list becomes the total before paging.
        var liste = filtre.OrderByDescending(e => e.DateEntree).ToList();

        // For example, page 3 with size 20 skips 40 rows and takes up to 20; a page past the end
        // gives an empty list.
        var eltsPage = liste.Skip((page - 1) * taille).Take(taille).ToList();

        return new PageJournal<ReclamationDto>(
            eltsPage,
            liste.Count,
            page,
            taille,
            DateTime.UtcNow);
    }
}
