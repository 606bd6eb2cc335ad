/*
 * Serves a fixed catalogue of stock, sales, margin, credit, cash-register and task reports to the
 * assistant. Each entry pairs an identifier, a description, a resource to check, optional named
 * parameters and an async delegate that reads the database and returns a title, text lines and an
 * optional note. The catalogue is built once, in the constructor. The permission filter runs again
 * on every listing and every execution, so rights are read at call time. ExecuterAsync finds an
 * entry by id, checks the right, opens one context from the factory for that call and wraps either
 * the result or a refusal message in Reponse. The private helpers turn loose string parameters
 * into trimmed text, positive integers and dates, and format amounts and quantities the same way
 * in every report.
 */
using System.Globalization;

using Microsoft.EntityFrameworkCore;

using DalvoNo.Core.Security.Services;
using DalvoNo.Models;

namespace DalvoNo.Modules.Assistant.Data;

/// <summary>
/// Les données de la base servies à l'assistant : un menu de requêtes en
/// lecture seule. Chaque requête est vérifiée par <see cref="ISecurityService"/>
/// avant d'être exécutée : pas de caisse sans droit, pas de marges sans droit.
/// </summary>
public sealed class AssistantDataService
{
    /// <summary>
    /// Called once per ExecuterAsync to get a fresh context, which the using there disposes. The
    /// two task reports ignore that context and hand this factory itself to TachesLectures.
    /// </summary>
    private readonly Func<AppDbContext> _dbFactory;
    /// <summary>
    /// Consulted on every listing and every execution, and by the personal task report for the
    /// current user id and the admin flag.
    /// </summary>
    private readonly ISecurityService _securite;
    /// <summary>
    /// Built once by Construire. The delegates inside it capture this instance, so they use this
    /// service's _securite and _dbFactory when they run.
    /// </summary>
    private readonly List<AssistantDataQuery> _requetes;

    public AssistantDataService(Func<AppDbContext> dbFactory, ISecurityService securite)
    {
        _dbFactory = dbFactory;
        _securite = securite;
        // The lambdas in Construire only capture the instance here. None of them touches the
        // fields until a query is executed.
        _requetes = Construire();
    }

    /// <summary>Les requêtes que l'utilisateur a le droit de lancer — servies à l'IA
    /// comme menu, pour qu'elle ne demande pas ce qu'il ne peut pas faire.</summary>
    public IReadOnlyList<AssistantDataQuery> RequetesAutorisees() =>
        _requetes.Where(r => _securite.CanExecute(r.Ressource, r.ActionRequise)).ToList();

    /// <summary>
    /// A null id returns null without searching. Otherwise the match on Id is exact and
    /// case-sensitive, and FirstOrDefault means the earliest entry wins if two share an id.
    /// </summary>
    public AssistantDataQuery? Requete(string id) =>
        id is null ? null : _requetes.FirstOrDefault(r => r.Id == id);

    /// <summary>
    /// Always returns a Reponse: an unknown id, a missing right and a database failure each become
    /// a refusal text. The id comes from the assistant and may name a query outside the authorised
    /// menu, so the right is checked again here.
    /// </summary>
    public async Task<Reponse> ExecuterAsync(string id, IReadOnlyDictionary<string, string> parametres)
    {
        var requete = Requete(id);
        // An id that matches nothing gets a generic refusal, with Donnees left null.
        if (requete is null)
            return new Reponse(null, "Cette information n'est pas disponible par l'assistant.");
        if (!_securite.CanExecute(requete.Ressource, requete.ActionRequise))
            return new Reponse(null,
                $"Vous n'avez pas accès à cette information (permission {requete.PermissionAffichee}). " +
                "Demandez-la au pharmacien.");
        // Any exception, whether from opening the context or from inside the delegate, is caught
        // and turned into a refusal that carries the exception message.
        try
        {
            // One context per execution. It is disposed when the method leaves, after the
            // delegate's awaited queries have finished.
            using var ctx = _dbFactory();
            // On success Donnees holds the delegate's result and Refus is null. The other returns
            // in this method do the reverse.
            return new Reponse(await requete.Executer(ctx, parametres), null);
        }
        catch (Exception ex)
        {
            return new Reponse(null, "La base n'a pas répondu : " + ex.Message);
        }
    }

    // Helpers statiques, évalués plus d'une fois dans les prédicats : l'assistant
    // n'a jamais besoin de la culture de la machine (les dates de l'utilisateur
    // sont fr-FR, ses montants en dinars algériens).
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Two decimals with fr-FR grouping and a decimal comma, then the DA suffix. For example,
    /// 1234.5 gives "1 234,50 DA".
    /// </summary>
    private static string Da(decimal montant) => montant.ToString("N2", Fr) + " DA";
    /// <summary>
    /// Up to two decimals, with trailing zeros dropped: 3 gives "3", 12.5 gives "12,5" and 0.333
    /// gives "0,33".
    /// </summary>
    private static string Qte(decimal qte) => qte.ToString("0.##", Fr);

    /// <summary>
    /// A missing key or a null value gives an empty string. Otherwise the value is trimmed but
    /// keeps its case, and callers test Length to detect an empty parameter.
    /// </summary>
    private static string Texte(IReadOnlyDictionary<string, string> p, string cle) =>
        p.TryGetValue(cle, out var v) ? (v ?? string.Empty).Trim() : string.Empty;

    /// <summary>
    /// Only strictly positive integers are kept. "5" gives 5, while "0", "-3", "abc" or a missing
    /// key all give defaut, so n = "0" falls back to 10.
    /// </summary>
    private static int Entier(IReadOnlyDictionary<string, string> p, string cle, int defaut) =>
        p.TryGetValue(cle, out var v) && int.TryParse(v, out var i) && i > 0 ? i : defaut;

    /// <summary>Borne basse d'une plage de dates, ramenée par
    /// <c>FormuleOfficine.ClampDuBi</c> ; la date telle quelle quand il n'y a
    /// rien à ramener.</summary>
    internal static DateTime DebutBorne(DateTime du) =>
        Modules.Core.Services.FormuleOfficine.ClampDuBi(du).GetValueOrDefault(du);

    /// <summary>Aujourd'hui, hier, ou une date interprétée — au format français de
    /// l'utilisateur, à défaut invariant : l'assistant doit tout comprendre.</summary>
    private static DateTime? Date(IReadOnlyDictionary<string, string> p, string cle)
    {
        // An empty or missing value returns null, so each report applies its own default through
        // ??.
        var brut = Texte(p, cle);
        if (brut.Length == 0)
            return null;
        // The keywords are compared in lowercase, so "Hier" or "TODAY" are recognised too.
        var bas = brut.ToLowerInvariant();
        if (bas is "aujourd'hui" or "aujourdhui" or "today")
            return DateTime.Today;
        if (bas is "hier" or "yesterday")
            return DateTime.Today.AddDays(-1);
        // The French culture is tried first, so day-first input is read that way. Invariant
        // parsing is the fallback for other forms. .Date drops any time part, so the
        // midnight-based range filters in the reports compare whole days.
        return DateTime.TryParse(brut, Fr, DateTimeStyles.None, out var d)
            || DateTime.TryParse(brut, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
            ? d.Date : null;
    }

    /// <summary>
    /// The list order is the order in which RequetesAutorisees presents the queries. Each Executer
    /// receives the per-call context and the raw parameter dictionary, and returns a
    /// ResultatDonnees in every branch.
    /// </summary>
    private List<AssistantDataQuery> Construire() =>
    [
        new()
        {
            // Searches stock by product. It first sums every matching product by quantity, then
            // lists the lots of the product with the largest total.
            Id = "stock.produit",
            Description = "Quantité en stock d'un produit, lot par lot (expiration, dépôt, prix de vente).",
            Ressource = "Lots",
            Parametres = [new("produit", "nom ou code-barres du produit, même partiel", true)],
            Executer = async (ctx, p) =>
            {
                // The term is lowercased once. Terms shorter than two characters are refused, so
                // the search does not match nearly the whole catalogue.
                var terme = Texte(p, "produit").ToLowerInvariant();
                if (terme.Length < 2)
                    return ResultatDonnees.Aucun("Stock", "Précisez le nom ou le code-barres du produit.");

                // Left unexecuted so the same filter feeds both the summary and the lot detail
                // below. Only rows with a positive quantity count. The commercial name is compared
                // lowercased, and the barcode is compared with Contains as stored.
                var stocks = ctx.Stock.AsNoTracking()
                    .Where(s => s.Qte > 0
                              && (s.LigneEntreeSet.Produit.NomCommercial.ToLower().Contains(terme)
                                  || (s.LigneEntreeSet.CodeBarre != null && s.LigneEntreeSet.CodeBarre.Contains(terme))));

                // Gives one row per commercial name, with its total quantity and its number of
                // stock rows. Two lots of 30 and 12 units of one product give Total 42 and Lots 2.
                var produits = await stocks
                    .GroupBy(s => s.LigneEntreeSet.Produit.NomCommercial)
                    .Select(g => new
                    {
                        Produit = g.Key,
                        Total = g.Sum(s => s.Qte),
                        Lots = g.Count(),
                    })
                    .ToListAsync();

                // The message repeats the term as the user typed it, re-read through Texte rather
                // than the lowercased copy.
                if (produits.Count == 0)
                    return ResultatDonnees.Aucun("Stock", $"Aucun stock pour « {Texte(p, "produit")} ».");

                // Products with the largest quantity come first, one summary line each.
                var faits = produits
                    .OrderByDescending(g => g.Total)
                    .Select(g => $"{g.Produit} : {Qte(g.Total)} en stock ({g.Lots} lot(s)).")
                    .ToList();

                // Chaque lot du produit principal : le dépôt et le lot comptent
                // autant que la quantité.
                var principal = produits.OrderByDescending(g => g.Total).First().Produit;
                // The detail is limited to the product with the largest total. Lots with the
                // soonest expiry come first, with at most 20 rows. The depot name comes through
                // DepotSet.
                var lots = await stocks
                    .Where(s => s.LigneEntreeSet.Produit.NomCommercial == principal)
                    .OrderBy(s => s.LigneEntreeSet.Expiration)
                    .Take(20)
                    .Select(s => new
                    {
                        Qte = s.Qte,
                        Lot = s.LigneEntreeSet.Lot,
                        Expiration = s.LigneEntreeSet.Expiration,
                        PrixVente = s.LigneEntreeSet.PrixVente,
                        Depot = s.DepotSet.Designation,
                    })
                    .ToListAsync();

                // A blank lot number and a missing expiry both show as "—". These lot lines follow
                // the per-product summaries in the same Faits list.
                faits.AddRange(lots.Select(x =>
                    $"lot {(string.IsNullOrWhiteSpace(x.Lot) ? "—" : x.Lot)}, {Qte(x.Qte)} u., " +
                    $"exp. {(x.Expiration.HasValue ? x.Expiration.Value.ToString("dd/MM/yyyy") : "—")}, " +
                    $"{Da(x.PrixVente)}, dépôt {x.Depot}"));

                return new ResultatDonnees { Titre = "Stock", Faits = faits };
            },
        },
        new()
        {
            Id = "stock.peremption",
            Description = "Lots périmés ou proches de la péremption, encore en stock.",
            Ressource = "LotsProchePeremption",
            Parametres = [new("jours", "horizon en jours (60 par défaut)", false)],
            Executer = async (ctx, p) =>
            {
                // The horizon defaults to 60 days, and the limit is today plus that horizon. The
                // strict "< limite" keeps both expired lots and lots expiring inside the horizon:
                // with 60, a lot expired last week and one expiring in 10 days are kept, and one
                // expiring in exactly 60 days is not.
                var jours = Entier(p, "jours", 60);
                var limite = DateTime.Today.AddDays(jours);
                var lots = ctx.Stock.AsNoTracking()
                    .Where(s => s.Qte > 0
                             && s.LigneEntreeSet.Expiration != null
                             && s.LigneEntreeSet.Expiration < limite);

                // Grouping on a constant puts all filtered rows in one group, so the query yields
                // one summary row or none. Perimes counts expiries before today and Proches counts
                // today onward. Valeur sums quantity times Net.
                var resume = await lots
                    .GroupBy(_ => 1)
                    .Select(g => new
                    {
                        Perimes = g.Count(s => s.LigneEntreeSet.Expiration < DateTime.Today),
                        Proches = g.Count(s => s.LigneEntreeSet.Expiration >= DateTime.Today),
                        Valeur = g.Sum(s => s.Qte * s.LigneEntreeSet.Net),
                    })
                    .FirstOrDefaultAsync();

                // A null summary means no lot passed the filter.
                if (resume is null)
                    return ResultatDonnees.Aucun("Péremption", "Aucun lot périmé ni proche de la péremption.");

                // The 20 soonest expiries. Each of them has an expiration, because the filter
                // excludes null ones.
                var rows = await lots
                    .OrderBy(s => s.LigneEntreeSet.Expiration).Take(20)
                    .Select(s => new
                    {
                        Produit = s.LigneEntreeSet.Produit.NomCommercial,
                        Qte = s.Qte,
                        Lot = s.LigneEntreeSet.Lot,
                        Expiration = s.LigneEntreeSet.Expiration,
                    }).ToListAsync();

                var faits = new List<string>
                {
                    $"{resume.Perimes} lot(s) périmé(s) et {resume.Proches} lot(s) expirant d'ici {jours} jours, " +
                        $"pour {Da(resume.Valeur)} au prix d'achat.",
                };
                // The PÉRIMÉ tag is computed in memory against today, using the same test as the
                // Perimes count.
                faits.AddRange(rows.Select(x =>
                    $"{x.Produit} — lot {(string.IsNullOrWhiteSpace(x.Lot) ? "—" : x.Lot)}, {Qte(x.Qte)} u., " +
                    $"exp. {x.Expiration.Value:dd/MM/yyyy}" +
                    (x.Expiration is { } e && e < DateTime.Today ? " (PÉRIMÉ)" : string.Empty)));

                return new ResultatDonnees { Titre = "Péremption", Faits = faits };
            },
        },
        new()
        {
            // La valeur TOTALE du stock — celle de l'inventaire, pas d'un
            // produit. C'est une question de gestionnaire : « où j'en suis »,
            // avant de décider des achats.
            Id = "stock.valeur",
            Description = "Valeur totale du stock, au prix d'achat et au prix de vente.",
            Ressource = "Lots",
            Executer = async (ctx, _) =>
            {
                // The constant grouping gives one row whenever any stock row has a positive
                // quantity, and none otherwise. A lot of 4 units with Net 100 and PrixVente 130
                // adds 400 to Achat and 520 to Vente.
                var ligne = await ctx.Stock.AsNoTracking()
                    .Where(s => s.Qte > 0)
                    .GroupBy(_ => 1)
                    .Select(g => new
                    {
                        Lots = g.Count(),
                        Quantite = g.Sum(s => s.Qte),
                        Achat = g.Sum(s => s.Qte * s.LigneEntreeSet.Net),
                        Vente = g.Sum(s => s.Qte * s.LigneEntreeSet.PrixVente),
                    })
                    .FirstOrDefaultAsync();

                if (ligne is null)
                    return ResultatDonnees.Aucun("Valeur du stock", "Aucun stock en valeur.");

                return new ResultatDonnees
                {
                    Titre = "Valeur du stock",
                    Faits =
                    [
                        $"{ligne.Lots} lot(s) en stock, {Qte(ligne.Quantite)} unité(s).",
                        $"Valeur au prix d'achat : {Da(ligne.Achat)}.",
                        $"Valeur au prix de vente : {Da(ligne.Vente)}.",
                    ],
                };
            },
        },
        new()
        {
            Id = "ventes.periode",
            Description = "Chiffre d'affaires et nombre de ventes sur une période (vente libre et CHIFA séparés).",
            Ressource = "ChiffreAffaire",
            Parametres = [new("du", "date de début (par défaut aujourd'hui)", false),
                          new("au", "date de fin (par défaut la date de début)", false)],
            Executer = async (ctx, p) =>
            {
                // du defaults to today and au defaults to du, so a call with no parameters reports
                // today's sales only.
                var du = Date(p, "du") ?? DateTime.Today; var au = Date(p, "au") ?? du;
                if (au < du) au = du; // une date inversée ne crée pas une plage impossible

                // The range is half-open, from du up to but not including the day after au.
                // Because both dates are midnight values, every sale on au's day counts whatever
                // its time, and du = au covers exactly one day. Each sale type is queried
                // separately and gives null when it has no sale in the range.
                var libre = await ctx.Set<DalvoNo.Models.SortieVenteLibreSet>().AsNoTracking()
                    .Where(v => v.Date >= du && v.Date < au.AddDays(1))
                    .GroupBy(_ => 1)
                    .Select(g => new { Nb = g.Count(), Total = g.Sum(v => v.TotalNet) })
                    .FirstOrDefaultAsync();
                var chifa = await ctx.Set<DalvoNo.Models.SortieVenteChifaSet>().AsNoTracking()
                    .Where(v => v.Date >= du && v.Date < au.AddDays(1))
                    .GroupBy(_ => 1)
                    .Select(g => new { Nb = g.Count(), Total = g.Sum(v => v.TotalNet) })
                    .FirstOrDefaultAsync();

                // Only when both types are empty is the result "no sale". The wording depends on
                // whether the range is a single day.
                if (libre is null && chifa is null)
                    return ResultatDonnees.Aucun("Ventes", du == au ? $"Aucune vente le {du:dd/MM/yyyy}." : $"Aucune vente entre le {du:dd/MM/yyyy} et le {au:dd/MM/yyyy}.");

                // A missing type counts as zero, so the total and both per-type lines still print
                // when only one type had sales.
                var totalLibre = libre?.Total ?? 0m;
                var totalChifa = chifa?.Total ?? 0m;
                return new ResultatDonnees
                {
                    Titre = du == au ? $"Ventes du {du:dd/MM/yyyy}" : $"Ventes du {du:dd/MM/yyyy} au {au:dd/MM/yyyy}",
                    Faits =
                    [
                        $"Chiffre d'affaires total : {Da(totalLibre + totalChifa)}.",
                        $"Vente libre : {libre?.Nb ?? 0} vente(s) pour {Da(totalLibre)}.",
                        $"CHIFA : {chifa?.Nb ?? 0} vente(s) pour {Da(totalChifa)}.",
                    ],
                };
            },
        },
        new()
        {
            Id = "ventes.top_produits",
            Description = "Produits les plus vendus sur une période (quantités et montant).",
            Ressource = "ChiffreAffaire",
            Parametres = [new("du", "date de début (par défaut il y a 30 jours)", false),
                          new("au", "date de fin", false),
                          new("n", "nombre de produits (10 par défaut)", false)],
            Executer = async (ctx, p) =>
            {
                // The default window runs from 30 days back to today.
                var du = Date(p, "du") ?? DateTime.Today.AddDays(-30);
                var au = Date(p, "au") ?? DateTime.Today;
                if (au < du) au = du; // plage inversée repliée
                // The number of products shown must be positive and defaults to 10.
                var n = Entier(p, "n", 10);

                // Lines are kept only when their parent exit is a free sale or a CHIFA sale, so
                // other exit kinds are left out. The same half-open range applies to the parent's
                // date. Rows are grouped by commercial name and ranked by quantity, not by amount,
                // before the top n is taken.
                var rows = await ctx.Set<DalvoNo.Models.LigneSortieSet>().AsNoTracking()
                    .Where(l => (l.Sortie is DalvoNo.Models.SortieVenteLibreSet || l.Sortie is DalvoNo.Models.SortieVenteChifaSet) && l.Sortie.Date >= du && l.Sortie.Date < au.AddDays(1))
                    .GroupBy(l => l.LigneEntreesSet.Produit.NomCommercial)
                    .Select(g => new
                    {
                        Produit = g.Key,
                        Qte = g.Sum(l => l.Qte),
                        Montant = g.Sum(l => l.TotalVente),
                    })
                    .OrderByDescending(x => x.Qte)
                    .Take(n)
                    .ToListAsync();

                if (rows.Count == 0)
                    return ResultatDonnees.Aucun("Produits les plus vendus", $"Aucune vente entre le {du:dd/MM/yyyy} et le {au:dd/MM/yyyy}.");

                // The ranking numbers start at 1, in quantity order.
                return new ResultatDonnees
                {
                    Titre = $"Produits les plus vendus — {du:dd/MM/yyyy} au {au:dd/MM/yyyy}",
                    Faits = rows.Select((x, i) => $"{i + 1}. {x.Produit} — {Qte(x.Qte)} u., {Da(x.Montant)}").ToList(),
                };
            },
        },
        new()
        {
            Id = "benefice.periode",
            Description = "Marge et bénéfice dégagés sur une période.",
            Ressource = "Marges",
            Parametres = [new("du", "date de début (par défaut le 1er du mois)", false),
                          new("au", "date de fin", false)],
            Executer = async (ctx, p) =>
            {
                // The default start is the first day of the current month, and the default end is
                // today.
                var du = Date(p, "du") ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                var au = Date(p, "au") ?? DateTime.Today;
                if (au < du) au = du;

                // The cost of each sale is derived as TotalNet minus TotalMarge and summed
                // alongside the sales total, in one row per sale type.
                var libre = await ctx.Set<DalvoNo.Models.SortieVenteLibreSet>().AsNoTracking()
                    .Where(v => v.Date >= du && v.Date < au.AddDays(1))
                    .GroupBy(_ => 1)
                    .Select(g => new { Vente = g.Sum(v => v.TotalNet), Achat = g.Sum(v => v.TotalNet - v.TotalMarge) })
                    .FirstOrDefaultAsync();
                var chifa = await ctx.Set<DalvoNo.Models.SortieVenteChifaSet>().AsNoTracking()
                    .Where(v => v.Date >= du && v.Date < au.AddDays(1))
                    .GroupBy(_ => 1)
                    .Select(g => new { Vente = g.Sum(v => v.TotalNet), Achat = g.Sum(v => v.TotalNet - v.TotalMarge) })
                    .FirstOrDefaultAsync();

                if (libre is null && chifa is null)
                    return ResultatDonnees.Aucun("Bénéfice", $"Aucune vente entre le {du:dd/MM/yyyy} et le {au:dd/MM/yyyy}.");

                // A sale type with no rows in the range adds zero to both sums.
                var ventes = (libre?.Vente ?? 0m) + (chifa?.Vente ?? 0m);
                var achats = (libre?.Achat ?? 0m) + (chifa?.Achat ?? 0m);
                // Subtracting the summed costs from the summed sales gives back the summed
                // TotalMarge. For example, sales of 1000 and costs of 750 give a margin of 250,
                // shown as "25 %".
                var marge = ventes - achats;
                // The percentage is printed only when sales are above zero, which avoids a
                // division by zero for an empty or zero-value period.
                return new ResultatDonnees
                {
                    Titre = $"Bénéfice du {du:dd/MM/yyyy} au {au:dd/MM/yyyy}",
                    Faits =
                    [
                        $"Chiffre d'affaires : {Da(ventes)}.",
                        $"Coût d'achat des produits vendus : {Da(achats)}.",
                        $"Marge : {Da(marge)}" +
                            (ventes > 0m ? $", soit {Qte(marge / ventes * 100m)} % du chiffre d'affaires." : "."),
                    ],
                };
            },
        },
        new()
        {
            Id = "client.solde",
            Description = "Solde (crédit) d'un client, et son solde carte CHIFA / famille.",
            Ressource = "ClientsCredit",
            Parametres = [new("client", "nom, prénom ou téléphone du client", true)],
            Executer = async (ctx, p) =>
            {
                // Applies the same two-character minimum as the product search.
                var terme = Texte(p, "client").ToLowerInvariant();
                if (terme.Length < 2)
                    return ResultatDonnees.Aucun("Solde client", "Précisez le nom du client.");
                // Nom and Prenom are compared lowercased and the phone as stored. The highest
                // balances come first, with up to 10 matches, so a partial name can list several
                // clients.
                var rows = await ctx.Clients.AsNoTracking()
                    .Where(c => c.Nom.ToLower().Contains(terme) || c.Prenom.ToLower().Contains(terme)
                              || (c.Telephone != null && c.Telephone.Contains(terme)))
                    .OrderByDescending(c => c.Solde)
                    .Take(10)
                    .Select(c => new { c.Nom, c.Prenom, c.Solde, c.SoldeCarte, c.SoldeFamille, c.Telephone })
                    .ToListAsync();
                if (rows.Count == 0)
                    return ResultatDonnees.Aucun($"Solde de « {Texte(p, "client")} »", "Aucun client trouvé pour ce terme.");
                // The title keeps the term as typed. Each line also shows the card and family
                // balances.
                return new ResultatDonnees
                {
                    Titre = $"Solde de « {Texte(p, "client")} »",
                    Faits = rows.Select(c => $"{c.Nom} {c.Prenom}" +
                        (string.IsNullOrWhiteSpace(c.Telephone) ? "" : $" ({c.Telephone})") +
                        $" — solde {Da(c.Solde)}, solde carte {Da(c.SoldeCarte)}, solde famille {Da(c.SoldeFamille)}").ToList(),
                    Note = "Un solde positif = le client doit de l'argent. Écran équivalent : Clients ▸ Crédits clients.",
                };
            },
        },
        new()
        {
            Id = "clients.debiteurs",
            Description = "Clients qui doivent le plus d'argent (crédits en cours).",
            Ressource = "ClientsCredit",
            Parametres = [new("n", "nombre de clients (10 par défaut)", false)],
            Executer = async (ctx, p) =>
            {
                var n = Entier(p, "n", 10);
                // The top n clients with a positive balance, largest first.
                var rows = await ctx.Clients.AsNoTracking().Where(c => c.Solde > 0)
                    .OrderByDescending(c => c.Solde).Take(n)
                    .Select(c => new { c.Nom, c.Prenom, c.Solde, c.Telephone }).ToListAsync();
                if (rows.Count == 0)
                    return ResultatDonnees.Aucun("Clients débiteurs", "Aucun client n'a de crédit en cours.");
                // The total comes from a separate query over every client with a positive balance,
                // not only the n listed. With 30 debtors and n = 10, it still covers all 30.
                var total = await ctx.Clients.AsNoTracking().Where(c => c.Solde > 0).SumAsync(c => c.Solde);
                var faits = new List<string> { $"Total des crédits clients : {Da(total)}." };
                faits.AddRange(rows.Select((c, i) => $"{i + 1}. {c.Nom} {c.Prenom}" +
                    (string.IsNullOrWhiteSpace(c.Telephone) ? "" : $" ({c.Telephone})") + $" — {Da(c.Solde)}"));
                return new ResultatDonnees { Titre = "Clients débiteurs", Faits = faits, Note = "Écran équivalent : Clients ▸ Crédits clients." };
            },
        },
        new()
        {
            Id = "fournisseur.solde",
            Description = "Ce que l'officine doit à un fournisseur.",
            Ressource = "FournisseurFinancials",
            Parametres = [new("fournisseur", "nom du fournisseur, même partiel", true)],
            Executer = async (ctx, p) =>
            {
                var terme = Texte(p, "fournisseur").ToLowerInvariant();
                if (terme.Length < 2)
                    return ResultatDonnees.Aucun("Solde fournisseur", "Précisez le nom du fournisseur.");
                // Suppliers flagged IsDeleted are excluded. The name is compared lowercased, with
                // the highest balances first and at most 10 rows.
                var rows = await ctx.Fournisseurs.AsNoTracking()
                    .Where(f => !f.IsDeleted && f.Nom.ToLower().Contains(terme))
                    .OrderByDescending(f => f.Solde)
                    .Take(10)
                    .Select(f => new { f.Nom, f.Solde })
                    .ToListAsync();
                if (rows.Count == 0)
                    return ResultatDonnees.Aucun($"Solde de « {Texte(p, "fournisseur")} »", "Aucun fournisseur trouvé pour ce terme.");
                return new ResultatDonnees
                {
                    Titre = $"Solde de « {Texte(p, "fournisseur")} »",
                    Faits = rows.Select(f => $"{f.Nom} — solde dû {Da(f.Solde)}").ToList(),
                    Note = "Écran équivalent : Fourn... ▸ Finances Fournisseurs.",
                };
            },
        },
        new()
        {
            Id = "fournisseurs.dettes",
            Description = "Total des dettes fournisseurs et les plus gros créditeurs.",
            Ressource = "FournisseurFinancials",
            Parametres = [new("n", "nombre de fournisseurs (10 par défaut)", false)],
            Executer = async (ctx, p) =>
            {
                var n = Entier(p, "n", 10);
                // Only non-deleted suppliers with a positive balance, largest first, limited to n.
                var rows = await ctx.Fournisseurs.AsNoTracking().Where(f => !f.IsDeleted && f.Solde > 0)
                    .OrderByDescending(f => f.Solde).Take(n)
                    .Select(f => new { f.Nom, f.Solde }).ToListAsync();
                if (rows.Count == 0)
                    return ResultatDonnees.Aucun("Dettes fournisseurs", "Aucune dette fournisseur en cours.");
                // As with clients, the total covers every qualifying supplier, not only the n
                // listed.
                var total = await ctx.Fournisseurs.AsNoTracking().Where(f => !f.IsDeleted && f.Solde > 0).SumAsync(f => f.Solde);
                var faits = new List<string> { $"Total dû aux fournisseurs : {Da(total)}." };
                faits.AddRange(rows.Select((f, i) => $"{i + 1}. {f.Nom} — {Da(f.Solde)}"));
                return new ResultatDonnees { Titre = "Dettes fournisseurs", Faits = faits, Note = "Écran équivalent : Statistiques ▸ Dettes fournisseurs." };
            },
        },
        new()
        {
            Id = "caisse.session",
            Description = "État de la session de caisse : ouverte ou non, fond, montant théorique, écart de la dernière clôture.",
            Ressource = "JournalCaisses",
            Executer = async (ctx, _) =>
            {
                // An open session is one with no DateCloture. If several are open, the most recent
                // opening is reported, and the report returns without reading any closed session.
                var ouverte = await ctx.Set<DalvoNo.Models.SessionSet>()
                    .AsNoTracking()
                    .Where(s => s.DateCloture == null)
                    .OrderByDescending(s => s.DateOuverture)
                    .Select(s => new
                    {
                        s.DateOuverture,
                        s.FondCaisse,
                        s.MontantTheorique,
                        s.MontantTheoriqueTPE,
                        Poste = s.PosteSet.NomCaisse,
                    })
                    .FirstOrDefaultAsync();
                if (ouverte is not null)
                    return new ResultatDonnees
                    {
                        Titre = "Session de caisse en cours",
                        Faits =
                        [
                            $"Ouverte le {ouverte.DateOuverture:dd/MM/yyyy à HH:mm} sur le poste {ouverte.Poste}.",
                            $"Fond de caisse : {Da(ouverte.FondCaisse)}.",
                            $"Montant théorique du tiroir : {Da(ouverte.MontantTheorique)}.",
                            $"Dont TPE (hors tiroir) : {Da(ouverte.MontantTheoriqueTPE)}.",
                        ],
                        Note = "Écran équivalent : Trésorerie ▸ Journal des caisses (onglet « Sessions »)."
                    };

                // With no open session, the latest closure by DateCloture is used, and its counted
                // amount, expected amount and stored difference are shown.
                var derniere = await ctx.Set<DalvoNo.Models.SessionSet>()
                    .AsNoTracking()
                    .Where(s => s.DateCloture != null)
                    .OrderByDescending(s => s.DateCloture)
                    .Select(s => new
                    {
                        s.DateCloture,
                        s.MontantCloture,
                        s.MontantTheorique,
                        s.MontantDifference,
                        Poste = s.PosteSet.NomCaisse,
                    })
                    .FirstOrDefaultAsync();
                // Neither an open nor a closed session exists.
                if (derniere is null)
                    return ResultatDonnees.Aucun("Session de caisse", "Aucune session enregistrée : la caisse n'a jamais été ouverte.");
                return new ResultatDonnees
                {
                    Titre = "Aucune session ouverte",
                    Faits =
                    [
                        "Aucune session de caisse n'est ouverte actuellement.",
                        $"Dernière clôture : le {derniere.DateCloture:dd/MM/yyyy à HH:mm} sur le poste {derniere.Poste}.",
                        $"Compté {Da(derniere.MontantCloture)} pour {Da(derniere.MontantTheorique)} théoriques, " +
                            $"écart {Da(derniere.MontantDifference)}.",
                    ],
                    Note = "Écran équivalent : Trésorerie ▸ Journal des caisses."
                };
            },
        },
        new()
        {
            Id = "instances.attente",
            Description = "Instances CHIFA en attente (ordonnances non encore servies).",
            Ressource = "Instances",
            Executer = async (ctx, _) =>
            {
                // Pending means IsInstance is set and IsInstanceReglee is not. The query is reused
                // for the summary and for the list.
                var instances = ctx.Set<DalvoNo.Models.SortieVenteChifaSet>().AsNoTracking()
                    .Where(i => i.IsInstance && !i.IsInstanceReglee);
                var resume = await instances
                    .GroupBy(_ => 1)
                    .Select(g => new { Nb = g.Count(), Total = g.Sum(i => i.TotalNet) })
                    .FirstOrDefaultAsync();
                // A null summary and a zero count both lead to the "none pending" result.
                if (resume is null || resume.Nb == 0)
                    return ResultatDonnees.Aucun("Instances en attente", "Aucune instance CHIFA en attente.");
                // The 25 most recent instances are listed, while the summary line counts and
                // totals all of them.
                var rows = await instances
                    .OrderByDescending(i => i.Date).Take(25)
                    .Select(i => new { i.Date, i.TotalNet }).ToListAsync();
                var faits = new List<string> { $"{resume.Nb} instance(s) en attente pour {Da(resume.Total)}." };
                faits.AddRange(rows.Select(i => $"Instance du {i.Date:dd/MM/yyyy} — {Da(i.TotalNet)}"));
                return new ResultatDonnees
                {
                    Titre = "Instances CHIFA en attente",
                    Faits = faits,
                };
            },
        },
        new()
        {
            Id = "commandes.clients",
            Description = "Commandes clients en attente (produits demandés, pas encore livrés).",
            Ressource = "CommandesClientsJournal",
            Executer = async (ctx, _) =>
            {
                // Delivered and cancelled requests are excluded. The oldest requests come first,
                // with at most 25 rows. Statut is printed through its default string form.
                var rows = await ctx.CommandesClients.AsNoTracking()
                    .Where(c => c.Statut != DalvoNo.Models.StatutCommandeClient.Livre
                             && c.Statut != DalvoNo.Models.StatutCommandeClient.Annule)
                    .OrderBy(c => c.DateDemande).Take(25)
                    .Select(c => new { c.DateDemande, c.NomProduit, c.Qte, c.NomClient, c.Telephone, c.Statut }).ToListAsync();
                if (rows.Count == 0)
                    return ResultatDonnees.Aucun("Commandes clients", "Aucune commande client en attente.");
                return new ResultatDonnees
                {
                    Titre = "Commandes clients en attente",
                    Faits = rows.Select(c => $"{c.DateDemande:dd/MM/yyyy} — {c.NomProduit} ×{Qte(c.Qte)} pour {c.NomClient}" +
                        (string.IsNullOrWhiteSpace(c.Telephone) ? "" : $" ({c.Telephone})") + $" — {c.Statut}").ToList(),
                    Note = "Écran équivalent : journal « Commandes clients ».",
                };
            },
        },
        new()
        {
            // « qu'est-ce que je dois faire ? » : la réponse vient des mêmes
            // lectures que les écrans — le chat lit TachesLectures.
            Id = "taches.miennes",
            Description = "Les tâches de l'utilisateur connecté : à faire, en cours, en retard, à prendre — pour « qu'est-ce que je dois faire ? ».",
            Ressource = "Assistant",
            Executer = async (_, _) =>
            {
                // The per-call context is ignored. An admin session passes null to MesTachesAsync
                // instead of the current user id.
                var uid = _securite.IsAdminSession ? null : _securite.CurrentUserId;
                var liste = await new Modules.Taches.TachesLectures(_dbFactory).MesTachesAsync(uid);
                if (liste.Count == 0)
                    return ResultatDonnees.Aucun("Mes tâches", "Aucune tâche en attente pour vous.");
                // At most 15 tasks are detailed, in the order MesTachesAsync returns them, and the
                // note counts the rest: 18 tasks give 15 lines and "3 autre(s)".
                return new ResultatDonnees
                {
                    Titre = "Mes tâches (dans l'ordre où les faire)",
                    Faits = liste.Take(15).Select(DecrireTache).ToList(),
                    Note = liste.Count > 15
                        ? $"{liste.Count - 15} autre(s) tâche(s) non détaillée(s) — fenêtre « Mes tâches »."
                        : "Fenêtre « Mes tâches » (pastille ✓ de la barre d'état).",
                };
            },
        },
        new()
        {
            // Pour le pilote : prévues / faites, en retard, à prendre — le
            // chiffre du manager, servi par le même indicateur que l'écran
            // de pilotage.
            Id = "taches.equipe",
            Description = "Avancement des tâches de chaque employé aujourd'hui : faites/prévues, en retard, bloquées, à valider, non vues.",
            Ressource = "Taches",
            Executer = async (_, _) =>
            {
                // Reads today's follow-up. Employees are kept only when their planned-today plus
                // open counts exceed zero, so employees with nothing planned or open are left out.
                var suivi = await new Modules.Taches.TachesLectures(_dbFactory)
                    .SuiviAsync(DateTime.Today);
                var lignes = suivi.Employes
                    .Where(e => e.PrevuesAujourdhui + e.Ouvertes > 0)
                    .ToList();
                if (lignes.Count == 0)
                    return ResultatDonnees.Aucun("Tâches de l'équipe", "Aucune tâche ouverte ni prévue aujourd'hui.");
                return new ResultatDonnees
                {
                    Titre = "Tâches de l'équipe — aujourd'hui",
                    Faits = lignes.Select(e =>
                        $"{e.Nom} : {e.FaitesAujourdhui}/{e.PrevuesAujourdhui} faites, " +
                        $"{e.EnRetard} en retard, {e.Bloquees} bloquée(s), " +
                        $"{e.AValider} à valider, {e.NonVues} pas encore vue(s)").ToList(),
                    Note = "Écran équivalent : Employés ▸ Tâches de l'officine.",
                };
            },
        },
    ];

    /// <summary>
    /// Builds one task line. The "to be taken" state replaces the status label, and each suffix is
    /// added only when it applies. An overdue task with two of five steps checked reads "Titre —
    /// &lt;status&gt;, EN RETARD, étapes 2/5".
    /// </summary>
    private static string DecrireTache(Modules.Taches.TacheLigne t)
    {
        var etat = t.APrendre ? "à prendre par l'équipe" : t.StatutLibelle.ToLowerInvariant();
        var retard = t.EnRetard ? ", EN RETARD" : "";
        // The deadline shows day, month and time without the year, and only when Echeance has a
        // value.
        var go = t.Echeance is { } e ? $", échéance {e:dd/MM HH:mm}" : "";
        // The step counter appears only when the task has at least one step, so tasks without
        // steps get no "0/0".
        var etapes = t.EtapesTotal > 0 ? $", étapes {t.EtapesCochees}/{t.EtapesTotal}" : "";
        return $"{t.Titre} — {etat}{retard}{go}{etapes}";
    }

    /// <summary>Ce que l'assistant rapporte de la base, ou le motif du refus.</summary>
    public sealed record Reponse(ResultatDonnees? Donnees, string? Refus);
}
