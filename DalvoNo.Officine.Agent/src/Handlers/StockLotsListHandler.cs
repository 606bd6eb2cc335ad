/*
 * Answers the stock.lots agent request with one page of stock lots. It applies the advanced search
 * criteria and an optional free-text search, counts the matching rows in SQL, then loads only the
 * requested page. A second query fetches the sale blocks for the lots and products on that page,
 * and each row becomes a LotStockJournalDto. The DbContext is created from the factory for each
 * call and disposed when the method ends.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Produits.Blocages;
using DalvoNo.Officine.Agent;
using DalvoNo.Officine.Agent.Recherche;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using BrinoVan.DomainModels.Models;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Journal des lots que l'officine détient en stock, page par page (comptage SQL d'abord,
/// puis lecture de la page demandée), avec les blocages de vente éventuels.
/// </summary>
public class StockLotsListHandler : IAgentHandler
{
    /// <summary>
    /// Called once per request so that every call works on its own short-lived context.
    /// </summary>
    private readonly Func<AppDbContext> _dbFactory;

    public StockLotsListHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "stock.lots";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // An empty or whitespace payload, or one that deserializes to null, falls back to page 1
        // with the default size and no search or criteria.
        var req = (string.IsNullOrWhiteSpace(requete.PayloadJson)
                      ? null
                      : JsonSerializer.Deserialize<SimpleJournalRequest>(requete.PayloadJson, WireJson.Options))
                  ?? new SimpleJournalRequest(null, 1, JournalConventions.TaillePageDefaut, null);
        // Keeps the paging inside bounds: a size of 0 becomes 1, a size above TaillePageMax
        // becomes the max, and a page of 0 or less becomes 1.
        int taille = Math.Clamp(req.TaillePage, 1, JournalConventions.TaillePageMax);
        int page = Math.Max(1, req.Page);

        using var db = _dbFactory();
        // The stock criteria definitions are applied first, so the text search below narrows the
        // result further.
        var lignes = RechercheAvancee.Appliquer(
            db.Set<StockSet>().AsNoTracking(),
            RechercheRegistry.Definitions("stock"), req.CriteresJson);
        if (!string.IsNullOrWhiteSpace(req.Recherche))
        {
            var f = req.Recherche.Trim();
            // The trimmed term matches when it appears in the product name, the barcode or the lot
            // number.
            lignes = lignes.Where(s => s.LigneEntreeSet.Produit.NomCommercial.Contains(f)
                                    || s.LigneEntreeSet.CodeBarre.Contains(f)
                                    || s.LigneEntreeSet.Lot.Contains(f));
        }

        // Counted on the filtered query before paging, so the total covers every matching row and
        // not just this page.
        int total = await lignes.CountAsync(ct);

        // Sorting by descending Id puts the newest lots first and keeps the pages stable; for
        // example, page 3 with size 20 skips 40 rows and takes 20. Each as cast yields null for
        // other entry subtypes, so only the matching counterparty name is filled.
        var rows = await lignes
            .OrderByDescending(s => s.Id)
            .Skip((page - 1) * taille)
            .Take(taille)
            .Select(s => new
            {
                s.Id,
                Produit = s.LigneEntreeSet.Produit.NomCommercial,
                s.LigneEntreeSet.CodeBarre,
                s.LigneEntreeSet.Lot,
                s.LigneEntreeSet.Expiration,
                s.Qte,
                QteInitiale = s.LigneEntreeSet.Qte,
                PrixVente = s.LigneEntreeSet.PrixVente,
                DateEntree = (DateTime?)s.LigneEntreeSet.Entree.DateEntree,
                NumeroEntree = (s.LigneEntreeSet.Entree as EntreeFournisseurSet).Numero,
                Fournisseur = (s.LigneEntreeSet.Entree as EntreeFournisseurSet).Fournisseur.Nom,
                ClientName = (s.LigneEntreeSet.Entree as EntreesAchatClientSet).CLientSet.Nom,
                PharmaciePartenaireName = (s.LigneEntreeSet.Entree as EntreesEchangeRecuSet).PharmaciePartenaireSet.Nom,
                s.LigneEntreeSet.Observation,
                EntreeObservation = (string?)s.LigneEntreeSet.Entree.Observation,
                SaisiParNom = s.LigneEntreeSet.Entree.EmployeSet != null
                    ? s.LigneEntreeSet.Entree.EmployeSet.Nom : null,
                SaisiParPrenom = s.LigneEntreeSet.Entree.EmployeSet != null
                    ? s.LigneEntreeSet.Entree.EmployeSet.Prenom : null,
                EntreeType = s.LigneEntreeSet.Entree is EntreeFournisseurSet ? "Fournisseur"
                    : s.LigneEntreeSet.Entree is EntreeInventaireSet ? "Inventaire"
                    : s.LigneEntreeSet.Entree is EntreeRegularisationSet ? "Régularisation"
                    : s.LigneEntreeSet.Entree is EntreesAchatClientSet ? "Achat client"
                    : s.LigneEntreeSet.Entree is EntreesEchangeRecuSet ? "Échange reçu"
                    : "Autre",
                s.LigneEntreeSetId,
                s.LigneEntreeSet.ProduitId,
                EntreeCloturee = s.LigneEntreeSet.Entree.DateCloture != null
            })
            .ToListAsync(ct);

        // Only the ids on this page are collected, so the block query reads no more than these
        // rows need.
        var lotsPage = rows.Select(r => r.LigneEntreeSetId).ToList();
        var produitsPage = rows.Select(r => r.ProduitId).Distinct().ToList();
        // Le blocage est posé sur le lot ou, à défaut, sur la référence produit.
        var blocages = await db.Set<BlocageVenteSet>()
            .AsNoTracking()
            .Where(b =>
                (b.LigneEntreeId != null && lotsPage.Contains(b.LigneEntreeId.Value)) ||
                (b.ProduitId != null && produitsPage.Contains(b.ProduitId.Value)))
            .Select(b => new { b.LigneEntreeId, b.ProduitId, b.Seuil })
            .ToListAsync(ct);

        // A block set on the lot wins over one set on the product, and the suffix shows which
        // level applies.
        string? Blocage(int lot, Guid produit)
        {
            var b = blocages.FirstOrDefault(x => x.LigneEntreeId == lot)
                    ?? blocages.FirstOrDefault(x => x.ProduitId == produit);
            if (b == null) return null;
            var desc = RegleBlocageVente.Description(b.Seuil);
            return b.LigneEntreeId == null ? $"{desc} (produit)" : $"{desc} (lot)";
        }

        var pageDto = new PageJournal<LotStockJournalDto>(
            rows.Select(x =>
            {
                // A non-empty origin from RepriseStock replaces the counterparty; otherwise the
                // supplier, then the client, then the partner pharmacy is used.
                var origine = RepriseStock.Origine(x.Observation, x.EntreeObservation);
                // SaisiPar shows "Admin" when the entry has no employee; otherwise the name and
                // first name are joined and trimmed, so a missing part leaves no stray space.
                return new LotStockJournalDto(x.Id, x.Produit ?? "N/A", x.CodeBarre, x.Lot,
                    x.Expiration is null ? null : DateOnly.FromDateTime(x.Expiration.Value),
                    x.Qte, x.QteInitiale, x.PrixVente,
                    x.DateEntree, x.NumeroEntree, x.EntreeType,
                    origine.Length > 0 ? origine
                        : (x.Fournisseur ?? x.ClientName ?? x.PharmaciePartenaireName),
                    SaisiPar: (x.SaisiParNom == null && x.SaisiParPrenom == null)
                        ? "Admin"
                        : (x.SaisiParNom + " " + x.SaisiParPrenom).Trim(),
                    LigneEntreeId: x.LigneEntreeSetId,
                    ProduitId: x.ProduitId,
                    EntreeCloturee: x.EntreeCloturee,
                    Blocage: Blocage(x.LigneEntreeSetId, x.ProduitId));
            }).ToList(),
            total, page, taille, DateTime.UtcNow);
        // The page also carries the total, the page number and size actually used, and the UTC
        // time it was built.
        return pageDto;
    }
}
