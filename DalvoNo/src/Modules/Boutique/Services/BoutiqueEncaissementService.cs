/*
 * Prepares the checkout of a stored boutique order without writing anything: it loads the order,
 * refuses one already tied to a sale, and reads its lines from JSON. It then loads the servable
 * lots in the main depot and splits each requested quantity across lots sorted by sale price and
 * then by expiry. The result holds the sale lines to record, the problems found, the total
 * announced to the client and the total actually cashed. A dictionary shared by all order lines
 * tracks what each lot has already given, so repeated lines for one product never overdraw a lot.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Modules.Configurations.Depots;
using DalvoNo.Models;

namespace DalvoNo.Modules.Boutique.Services;

/// <summary>
/// Encaissement automatique d'une demande boutique.
///
///  • les lots sortent du moins cher au plus cher, puis du plus proche de
///    péremption au plus lointain ;
///  • si la demande dépasse le stock, les lots dispos sont servis dans l'ordre
///    et un ProblemeEncaissement est remonté, sans bloquer les autres produits ;
///  • prix : on encaisse au PRIX DE VENTE ACTUEL du lot, pas au snapshot du
///    client web ;
///  • seuls les produits encore en parapharmacie active et non supprimés
///    participent.
/// </summary>
public class BoutiqueEncaissementService : IBoutiqueEncaissementService
{
    /// <summary>
    /// Each PreparerAsync call creates its own context from this factory and disposes it when the
    /// call ends.
    /// </summary>
    private readonly Func<DbContext> _dbContextFactory;

    /// <summary>
    /// Web defaults give camelCase names matched case-insensitively, and the converter reads enums
    /// written as strings; one static instance serves every call.
    /// </summary>
    private static readonly JsonSerializerOptions JsonFil = CreerJsonFil();

    private static JsonSerializerOptions CreerJsonFil()
    {
        var opts = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        opts.Converters.Add(new JsonStringEnumConverter());
        return opts;
    }

    public BoutiqueEncaissementService(Func<DbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    /// <inheritdoc />
    public async Task<PreparationEncaissement> PreparerAsync(Guid commandeId, CancellationToken ct = default)
    {
        using var dbContext = _dbContextFactory();

        var entite = await dbContext.Set<CommandeBoutiqueEntranteSet>()
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == commandeId, ct)
            ?? throw new InvalidOperationException("Demande introuvable.");

        // A non-null sale id marks the order as already cashed, so preparing it again would create
        // a second sale.
        if (entite.SortieVenteLibreSetId is not null)
            throw new InvalidOperationException(
                $"La demande {entite.Numero} a déjà été encaissée (vente n° {entite.SortieVenteLibreSetId}).");

        // Empty or malformed JSON gives an empty list, so the caller gets an empty preparation
        // with zero totals rather than an error.
        var demandees = Deserialiser(entite.LignesJson);
        if (demandees.Count == 0)
            return new PreparationEncaissement([], [], 0m, 0m);

        // Dépôt principal : même source de vérité que le comptoir (DepotsCache).
        var depot = DepotsCache.PrincipalId;

        // Local date with no time part; with the >= test below, a lot expiring today is still
        // servable.
        var aujourdhui = DateTime.Today;
        // Duplicate product ids collapse here. Repeated lines for the same product share the same
        // lots, and quantities already served by an earlier line are deducted before serving.
        var ids = demandees.Select(l => l.ProduitId).Distinct().ToList();

        // Only lots with positive stock in the main depot are kept, for active, non-deleted
        // parapharmacy products that are unexpired or have no expiry date.
        var stocksBruts = await dbContext.Set<StockSet>()
            .AsNoTracking()
            .Where(s => s.DepotSetId == depot
                     && ids.Contains(s.LigneEntreeSet.ProduitId)
                     && s.Qte > 0
                     && s.LigneEntreeSet.Produit is ParapharmacieSet
                     && s.LigneEntreeSet.Produit.Actif
                     && !s.LigneEntreeSet.Produit.IsDeleted
                     && (s.LigneEntreeSet.Expiration == null
                         || s.LigneEntreeSet.Expiration >= aujourdhui))
            .Select(s => new LotServable(
                s.LigneEntreeSetId,
                s.LigneEntreeSet.ProduitId,
                s.Qte,
                s.LigneEntreeSet.PrixVente,
                s.LigneEntreeSet.Net,
                s.LigneEntreeSet.Lot,
                s.LigneEntreeSet.Expiration,
                s.LigneEntreeSet.CodeBarre,
                s.LigneEntreeSet.Produit.NomCommercial))
            .ToListAsync(ct);

        // Example: a lot at 120 DA expiring in June and one at 100 DA expiring in December gives
        // the 100 DA lot first; at equal price the earlier expiry wins, and lots without a date
        // come last.
        var stocksParProduit = stocksBruts
            .GroupBy(l => l.ProduitId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(l => l.PrixVente).ThenBy(l => l.Expiration ?? DateTime.MaxValue).ToList());

        var encaiss = new List<LigneSortieLibreSet>();
        var problemes = new List<ProblemeEncaissement>();
        decimal totalAnnonce = 0m;
        decimal totalEncaisse = 0m;
        // Quantity already taken from each lot, keyed by LigneEntreeSetId, across all order lines.
        var consomme = new Dictionary<int, decimal>();

        foreach (var demandee in demandees)
        {
            // The announced total counts the full requested quantity at the snapshot price, even
            // when stock runs short.
            totalAnnonce += demandee.PrixSnapshot * demandee.Qte;

            // Without a snapshot label, the first 8 hex digits of the product id name the line in
            // problem messages.
            var libelle = string.IsNullOrWhiteSpace(demandee.LibelleSnapshot)
                ? demandee.ProduitId.ToString("N")[..8]
                : demandee.LibelleSnapshot;

            // The product is absent when none of its lots passed the stock filter.
            if (!stocksParProduit.TryGetValue(demandee.ProduitId, out var lots) || lots.Count == 0)
            {
                problemes.Add(new ProblemeEncaissement(libelle,
                    "Plus aucun lot servable (stock épuisé, périmé, produit désactivé — ou produit hors parapharmacie, qui ne se vend pas par la boutique)."));
                continue;
            }

            decimal restant = demandee.Qte;
            var prixDistincts = new List<decimal>();

            foreach (var lot in lots)
            {
                if (restant <= 0m) break;

                decimal dejaServi = consomme.GetValueOrDefault(lot.LigneEntreeSetId);
                // Example: a lot of 5 with 3 already served and 4 still wanted gives srvQte = 2.
                decimal srvQte = Math.Min(restant, lot.Qte - dejaServi);
                if (srvQte <= 0m) continue;

                encaiss.Add(ConstruireLigne(lot, srvQte));
                consomme[lot.LigneEntreeSetId] = dejaServi + srvQte;
                totalEncaisse += lot.PrixVente * srvQte;
                prixDistincts.Add(lot.PrixVente);
                restant -= srvQte;
            }

            // Example: 6 requested and 4 served leaves restant = 2, reported as 4 served out of 6.
            if (restant > 0m)
            {
                decimal servie = demandee.Qte - restant;
                problemes.Add(new ProblemeEncaissement(libelle,
                    $"Stock insuffisant : {servie} servie(s) sur {demandee.Qte} demandée(s)."));
            }

            // Le prix encaissé diffère du prix annoncé à la commande → l'utilisateur
            // doit être averti.
            foreach (var p in prixDistincts.Distinct().Where(p => p != demandee.PrixSnapshot))
            {
                // One warning is raised for each distinct lot price that differs from the
                // announced price.
                problemes.Add(new ProblemeEncaissement(libelle,
                    $"Prix annoncé {demandee.PrixSnapshot:0.##} DA, prix du lot {p:0.##} DA."));
            }
        }

        // Unlike each line's TotalVente, the totals are not rounded.
        return new PreparationEncaissement(encaiss, problemes, totalAnnonce, totalEncaisse);
    }

    private sealed record LotServable(
        int LigneEntreeSetId,
        Guid ProduitId,
        decimal Qte,
        decimal PrixVente,
        decimal PrixAchat,
        string? Lot,
        DateTime? Expiration,
        string? CodeBarre,
        string NomCommercial);

    /// <summary>
    /// Example: sale price 150, purchase price 100 and qte 3 give TotalVente 450 and Marge 150,
    /// each rounded to 2 decimals.
    /// </summary>
    private static LigneSortieLibreSet ConstruireLigne(LotServable lot, decimal qte)
    {
        return new LigneSortieLibreSet
        {
            LigneEntreesId = lot.LigneEntreeSetId,
            Qte = qte,
            PrixVente = lot.PrixVente,
            PrixAchat = lot.PrixAchat,
            TotalVente = Math.Round(lot.PrixVente * qte, 2),
            Marge = Math.Round((lot.PrixVente - lot.PrixAchat) * qte, 2),
            Produit = lot.NomCommercial,
            CodeBarre = lot.CodeBarre,
            Lot = lot.Lot,
            Expiration = lot.Expiration,
            Origine = "Boutique en ligne",
        };
    }

    private static List<LigneCommandeBoutique> Deserialiser(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<LigneCommandeBoutique>>(json, JsonFil) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
