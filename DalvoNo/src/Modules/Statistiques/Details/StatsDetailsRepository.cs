/*
 * Reads sales and stock data and shapes it into groups of Total / BL / Facturé lines for the
 * statistics detail screen. Each query opens its own context from the factory and disposes it when
 * done. GetCaDetailAsync turns the period into integer day keys and sums sales per product
 * category twice, once for all sales and once for invoiced sales only. BL is then derived as the
 * difference, and the CNAS surcharge, supplier breakdown, pending instances and sold UG are added.
 * GetStockDetailAsync values current stock lines at selling and purchase price and splits them by
 * entry type. No state is kept between calls beyond the two factories.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Models.Statistiques;
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Modules.Statistiques.Shared;

namespace DalvoNo.Modules.Statistiques.Details;

/// <summary>
/// Accès aux données de l'écran Statistiques Détails : le détail du CA
/// (Médicament / Parapharmacie / Ingrédient × Facturé / BL), la liste du CA par
/// fournisseur et le stock valorisé par catégorie produit.
/// </summary>
/// <remarks>
/// Requêtes en lecture seule : <c>TypeEntree.Facture</c> rend les lignes facturées,
/// le reste les lignes BL, regroupées par catégorie produit.
/// </remarks>
public class StatsDetailsRepository
{
    private readonly Func<AppDbContext> _factory;
    private readonly Func<ChifaOfficineContext> _chifaFactory;

    public StatsDetailsRepository(Func<AppDbContext> dbContextFactory, Func<ChifaOfficineContext> chifaContextFactory)
    {
        _factory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
        _chifaFactory = chifaContextFactory ?? throw new ArgumentNullException(nameof(chifaContextFactory));
    }

    /// <summary>DateKey entier (AAAAMMJJ) d'une date.</summary>
    public static int DateKey(DateTime d) => d.Year * 10000 + d.Month * 100 + d.Day;

    // ── Détail du CA ──────────────────────────────────────────────────────────

    public async Task<CaDetailResult> GetCaDetailAsync(DateTime du, DateTime au, CancellationToken ct = default)
    {
        // Both keys are inclusive bounds, so a single-day period has duKey equal to auKey.
        int duKey = DateKey(du.Date);
        int auKey = DateKey(au.Date);
        var (totaux, factures) = await GetVentesAsync(duKey, auKey, ct);
        // This receives the raw DateTime values, but DateKey ignores the time, so the keys match
        // duKey and auKey.
        var majoration = await GetMajorationCnasAsync(du, au, ct);

        var result = new CaDetailResult { MajorationCnas = majoration };
        // Ordre d'affichage : Total global — Médicament — Parapharmacie
        // — Ingrédient.
        result.Groupes.Add(BuildGroupeGlobal(totaux, factures));
        // The second argument must match the CategorieProduit value stored in FaitVentes. A
        // category with no rows gives a group of zeros.
        result.Groupes.Add(BuildGroupe("Médicament", "Medicament", totaux, factures));
        result.Groupes.Add(BuildGroupe("Parapharmacie", "Parapharmacie", totaux, factures));
        result.Groupes.Add(BuildGroupe("Ingrédient (préparation)", "Ingredient", totaux, factures));

        result.Fournisseurs = await GetParFournisseurAsync(duKey, auKey, ct);
        result.InstancesEnAttente = await InstancesEnAttenteCa.LireAsync(_factory, duKey, auKey, ct);
        // Un échec ici n'est pas bloquant pour tout l'écran (le CA reste
        // affiché) : on retombe sur une ventilation vide.
        try
        {
            result.UgVendues = await UgVendues.LireAsync(_factory, duKey, auKey, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch { result.UgVendues = new UgVendues(); }
        return result;
    }

    /// <summary>
    /// Chiffre d'affaires par fournisseur sur la période, limité aux 30 premiers.
    /// </summary>
    public async Task<List<CaDetailLigne>> GetParFournisseurAsync(int duKey, int auKey, CancellationToken ct = default)
    {
        List<VenteFournisseurRow> rows = await VentesParFournisseur.LireAsync(_factory, duKey, auKey, null, ct);
        // Top 30, pas au-delà.
        var classes = VentesParFournisseur.Plafonner(rows, 30);
        // Achat conservé pour le calcul de marge.
        return classes.Select(r => new CaDetailLigne { Libelle = r.Fournisseur, CA = r.CA, Achat = r.CoutAchat }).ToList();
    }

    /// <summary>CA/Achat par catégorie produit : toutes les ventes et les ventes facturées (TypeEntree=Facture).</summary>
    private async Task<(Dictionary<string, Montants> Totaux, Dictionary<string, Montants> Factures)> GetVentesAsync(int duKey, int auKey, CancellationToken ct)
    {
        await using var ctx = _factory();
        IQueryable<FaitVentes> ventes = ctx.FaitVentes.AsNoTracking()
            .Where(v => v.DateKey >= duKey && v.DateKey <= auKey);

        // The two aggregates run one after the other because a single EF Core context does not
        // accept concurrent operations.
        var tous = await ventes
            .GroupBy(v => v.CategorieProduit)
            .Select(g => new { Cat = g.Key, Ca = g.Sum(v => v.MontantNet), Achat = g.Sum(v => v.CoutAchat) })
            .ToListAsync(ct);
        // Invoiced sales are selected on the OrigineDocument text "Facture", not on an enum.
        var facturees = await ventes
            .Where(v => v.OrigineDocument == "Facture")
            .GroupBy(v => v.CategorieProduit)
            .Select(g => new { Cat = g.Key, Ca = g.Sum(v => v.MontantNet), Achat = g.Sum(v => v.CoutAchat) })
            .ToListAsync(ct);

        var totaux = tous.ToDictionary(r => r.Cat, r => new Montants { Ca = r.Ca, Achat = r.Achat });
        var factures = facturees.ToDictionary(r => r.Cat, r => new Montants { Ca = r.Ca, Achat = r.Achat });
        return (totaux, factures);
    }

    private static CaDetailGroupe BuildGroupe(string titre, string categorie, Dictionary<string, Montants> totaux, Dictionary<string, Montants> factures)
    {
        // When the category is absent, TryGetValue leaves the default Montants, with Ca and Achat
        // at zero.
        totaux.TryGetValue(categorie, out Montants total);
        factures.TryGetValue(categorie, out Montants facture);
        return AssembleGroupe(titre, total, facture);
    }

    private static CaDetailGroupe BuildGroupeGlobal(Dictionary<string, Montants> totaux, Dictionary<string, Montants> factures)
    {
        // This sums every category returned by the query, including any outside the three named
        // groups, so Global can exceed their sum.
        var total = new Montants { Ca = totaux.Values.Sum(m => m.Ca), Achat = totaux.Values.Sum(m => m.Achat) };
        var facture = new Montants { Ca = factures.Values.Sum(m => m.Ca), Achat = factures.Values.Sum(m => m.Achat) };
        return AssembleGroupe("Global", total, facture);
    }

    private static CaDetailGroupe AssembleGroupe(string titre, Montants total, Montants facture)
    {
        return new CaDetailGroupe
        {
            Titre = titre,
            Lignes = new List<CaDetailLigne>
            {
                new() { Libelle = "Total", CA = total.Ca, Achat = total.Achat, IsTotal = true },
                new() { Libelle = "BL", CA = total.Ca - facture.Ca, Achat = total.Achat - facture.Achat },
                new() { Libelle = "Facturé", CA = facture.Ca, Achat = facture.Achat },
            },
        };
    }

    // ── Stock ─────────────────────────────────────────────────────────────────

    /// <summary>Stock valorisé par catégorie produit, ventilé Facturé / BL selon le type d'entrée.</summary>
    public async Task<List<CaDetailGroupe>> GetStockDetailAsync(CancellationToken ct = default)
    {
        await using var ctx = _factory();
        // Only lines with stock left are valued. The category comes from the runtime type of
        // Produit, and any other type becomes "Inconnu". PV and PA are quantity times selling
        // price and quantity times net cost.
        var rows = await ctx.LigneEntrees.AsNoTracking()
            .Where(c => c.QteStock > 0)
            .Select(c => new { CategorieProduit = c.Produit is SPMedicament ? "Medicament" : c.Produit is ParapharmacieSet ? "Parapharmacie" : c.Produit is IngredientPreparationSet ? "Ingredient" : "Inconnu", c.Entree.TypeEntree, PV = c.QteStock * c.PrixVente, PA = c.QteStock * c.Net })
            .ToListAsync(ct);

        // This filters the rows already loaded in memory, so each call scans the whole list again.
        Montants Sum(string cat, bool facture) => new()
        {
            Ca = rows.Where(r => r.CategorieProduit == cat && (r.TypeEntree == TypeEntree.Facture) == facture).Sum(r => r.PV),
            Achat = rows.Where(r => r.CategorieProduit == cat && (r.TypeEntree == TypeEntree.Facture) == facture).Sum(r => r.PA),
        };

        CaDetailGroupe Groupe(string titre, string cat)
        {
            Montants facture = Sum(cat, true);
            Montants bl = Sum(cat, false);
            // The group total is rebuilt as invoiced plus non-invoiced within the category, so
            // "Inconnu" rows never reach the three category groups.
            return AssembleGroupe(titre, new Montants { Ca = facture.Ca + bl.Ca, Achat = facture.Achat + bl.Achat }, facture);
        }

        var cats = new[] { "Medicament", "Parapharmacie", "Ingredient" };
        // The Global total covers all rows, but its invoiced part only sums the three named
        // categories. An invoiced "Inconnu" row with PV 50 therefore adds 50 to the Global total
        // and to its BL line.
        var global = AssembleGroupe("Global",
            new Montants { Ca = rows.Sum(r => r.PV), Achat = rows.Sum(r => r.PA) },
            new Montants { Ca = cats.Sum(c => Sum(c, true).Ca), Achat = cats.Sum(c => Sum(c, true).Achat) });

        return new List<CaDetailGroupe>
        {
            global,
            Groupe("Médicament", "Medicament"),
            Groupe("Parapharmacie", "Parapharmacie"),
            Groupe("Ingrédient (préparation)", "Ingredient"),
        };
    }

    // ── Majoration CNAS sur la période ────────────────────────────────────────

    /// <summary>Σ Majoration + FAE des ventes sur la période.</summary>
    private async Task<decimal> GetMajorationCnasAsync(DateTime du, DateTime au, CancellationToken ct)
    {
        await using var ctx = _factory();
        int duKey = DateKey(du);
        int auKey = DateKey(au);
        return await ctx.AggVentesAnalyses.AsNoTracking()
            .Where(x => x.DateKey >= duKey && x.DateKey <= auKey)
            .SumAsync(x => x.Majoration + x.Fae, ct);
    }

    /// <summary>
    /// Being a struct, a missing dictionary entry or a default value yields zero amounts, which
    /// BuildGroupe relies on.
    /// </summary>
    private struct Montants
    {
        public decimal Ca;
        public decimal Achat;
    }
}
