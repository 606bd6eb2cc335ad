/*
 * Data access for the wholesaler order screen. It turns rows of the Suggestion table into proposed
 * order lines and works out, per product, how much is still on open wholesaler orders, using raw
 * PostgreSQL queries whose interpolated values EF Core sends as parameters. Static in-memory
 * helpers decide whether an order counts as delivered by comparing its date with delivery entry
 * dates. It also stores per-product order settings, reads and adds wholesaler promotions, and
 * spreads an outstanding balance over invoices by due date. Each public method gets its own
 * context from the factory, so calls share no state beyond the constants, and DelaiRelanceBonJours
 * sets the expiry window in both SQL queries and in ProduitsSurBonOuvert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

public partial class CommandeRepository : Repository<CommandeSet, Guid>
{
    internal const int DelaiCommandeSansSuiteJours = 2;

    /// <summary>
    /// Un bon envoyé plus ancien que ce délai n'est plus compté comme ouvert.
    /// </summary>
    internal const int DelaiRelanceBonJours = 4;

    /// <summary>
    /// Un brouillon plus ancien que ce délai n'est plus compté comme ouvert.
    /// </summary>
    internal const int DelaiRelanceBrouillonJours = 2;

    private const int MaxEquivalentsAffiches = 30;
    private const int FenetreConsommateursMois = 12;
    private const int MaxConsommateursParProduit = 5;

    /// <summary>
    /// The factory is kept by the base class as _dbContextFactory and called once per operation, so
    /// every method below works on a fresh context.
    /// </summary>
    public CommandeRepository(Func<DbContext> dbContextFactory) : base(dbContextFactory)
    {
    }

    /// <summary>
    /// Propositions du masque de commande :
    /// - besoinsSeulement : produits en rupture ou en alerte (Quantité > 0),
    /// - type : famille de produit (Tous / MEDICAMENT / PARAPHARMACIE / PARFUMERIE),
    /// - couvertureJours : jours de vente couverts (null = automatique),
    /// - idsEnPlus : articles épinglés que le filtre laisserait de côté,
    /// - hydrater : false pour un simple comptage.
    /// </summary>
    public async Task<List<LigneCommandeSet>> BuildSuggestionsAsync(bool besoinsSeulement,
                                                                    FiltreTypeProduit type = FiltreTypeProduit.Tous,
                                                                    bool hydrater = true,
                                                                    int? couvertureJours = null,
                                                                    IReadOnlyCollection<Guid>? idsEnPlus = null)
    {
        // One context serves both the suggestion query and, when hydrater is true, the open-order
        // query below.
        var context = _dbContextFactory.Invoke();

        // Suggestions of the chosen family, only those with a positive quantity under
        // besoinsSeulement, which pinned products pass whatever their quantity.
        Guid[] epingles = idsEnPlus?.ToArray() ?? [];
        // The NOT {flag} OR clauses switch a condition off when its flag is false. With
        // besoinsSeulement false the first clause holds for every row, and with type Tous both
        // family clauses hold. An empty epingles array makes ANY false, so pinning adds nothing.
        // For example, with besoinsSeulement true, a row with Quantite 0 is kept only if its
        // ProduitId is pinned. Cast succeeds only if each SuggestionSet row is a Suggestion at
        // runtime.
        List<Suggestion> suggestions = (await context.Database.SqlQuery<SuggestionSet>($"""
               SELECT "Id", "ProduitId", "UserId", "Quantite", "Date", "CreatedAt", "UpdatedAt"
               FROM "Suggestion"
              WHERE ("Quantite" > 0 OR NOT {besoinsSeulement} OR "ProduitId" = ANY({epingles}))
                AND (NOT {type == FiltreTypeProduit.Medicaments} OR "ProduitId" IN (SELECT "Id" FROM "Medicaments"))
                AND (NOT {type == FiltreTypeProduit.Parapharmacie} OR "ProduitId" IN (SELECT "Id" FROM "Parapharmacies"))
            """).ToListAsync()).Cast<Suggestion>().ToList();

        // With hydrater false the open-order query is skipped entirely, so the empty dictionary
        // makes every QteEnCommande below 0.
        Dictionary<Guid, decimal> qtesEnCommande = hydrater
            ? await GetQtesEnCommandeAsync(context) : new Dictionary<Guid, decimal>();
        foreach (Suggestion sug in suggestions)
        {
            // Products with no open-order line are missing from the dictionary and get 0 from
            // GetValueOrDefault.
            sug.Produit.QteEnCommande = qtesEnCommande.GetValueOrDefault(sug.ProduitId);
            // The chosen coverage (0 when automatic) is the target of every line.
            sug.Produit.CouvertureJours = couvertureJours ?? 0;
        }

        // One new line per suggestion, in query order, linked back to the suggestion through
        // SuggestionId so that later steps can match its sales.
        return suggestions.Select(sug =>
        {
            LigneCommandeSet ligne = new()
            {
                ProduitId = sug.ProduitId,
                SuggestionId = sug.Id,
                QteSuggere = sug.Quantite,
            };
            // The computed figures are copied onto the line, since the line is built new and not
            // from sug.Produit.
            ligne.QteEnCommande = sug.Produit.QteEnCommande;
            ligne.CouvertureViseeJours = sug.Produit.CouvertureJours;
            return ligne;
        }).ToList()!;
    }

    /// <summary>
    /// Quantités restantes en commande sur les bons ouverts, par produit.
    /// </summary>
    private static async Task<Dictionary<Guid, decimal>> GetQtesEnCommandeAsync(DbContext context)
    {
        // Only the summed quantity is kept; the oldest-send date from GetBonsOuvertsAsync is
        // dropped here.
        return (await GetBonsOuvertsAsync(context)).ToDictionary(kv => kv.Key, kv => kv.Value.Quantite);
    }

    /// <summary>
    /// Lignes d'un bon passé mais pas encore facturé : produit → (quantité,
    /// plus ancien envoi au grossiste — DateModification, ou la date du bon si inconnue).
    /// </summary>
    internal static async Task<Dictionary<Guid, (decimal Quantite, DateTime BonDate)>> GetBonsOuvertsAsync(DbContext context)
    {
        // The bons CTE takes the orders with the given Statut and Type. Their day vu is the later
        // of DateModification and Date; PostgreSQL's GREATEST skips a NULL, so a missing
        // DateModification falls back to Date. The survivants CTE keeps a single order per
        // wholesaler through DISTINCT ON: the latest vu, then the latest Date, among orders with
        // at least one line whose Disponibilite is not 1. The lignes CTE drops orders whose
        // RefCommande appears in the CommentaireGrossiste of a later order from the same
        // wholesaler. The expire CTE flags a product per order day from the quantities delivered
        // that day.
        return (await context.Database.SqlQuery<BonOuvert>($"""
            WITH bons AS MATERIALIZED (
                 SELECT c."Id", c."Date", c."DateModification", c."FournisseurId", c."RefCommande",
                        GREATEST(c."DateModification", c."Date")::date AS vu
                   FROM "Commande" c
                  WHERE c."Statut" = 1 AND c."Type" = 'C'),
                 -- À égalité de vu (rarissime — deux bons dans la même seconde), le plus
                 -- récent (Date) survit ; une confusion aurait fait expirer le bon par une
                 -- re-validation ultérieure.
                 survivants AS MATERIALIZED (
                 SELECT DISTINCT ON (b2."FournisseurId") b2."Id", b2.vu, b2."Date"
                   FROM bons b2
                   JOIN "LigneCommande" l2 ON l2."CommandeId" = b2."Id"
                  WHERE l2."Disponibilite" <> 1
                  ORDER BY b2."FournisseurId", b2.vu DESC, b2."Date" DESC),
                 lignes AS MATERIALIZED (
                 SELECT b."Id" AS bon, b."DateModification", s.vu,
                        l."ProduitId", l."Quantite", l."SuggestionId"
                   FROM "LigneCommande" l
                   JOIN bons b ON b."Id" = l."CommandeId"
                   JOIN survivants s ON s."Id" = b."Id"
                  WHERE l."Disponibilite" <> 1
                    AND NOT EXISTS (
                        SELECT 1 FROM "Commande" c2
                         WHERE c2."Id" <> b."Id"
                           AND c2."FournisseurId" = b."FournisseurId"
                           AND c2."StatutFactureFournisseur" < 3
                           AND c2."Date" > b."Date"
                           AND POSITION(b."RefCommande" IN c2."CommentaireGrossiste") > 0)),
                 expire AS MATERIALIZED (
                 -- Trace (v2) : Pharmagest calcule le sous-total à partir des produits
                 -- livrés (stock > 0, réceptionnés ce jour-là, hors périmés —
                 -- L."Quantite" - L."Perime"), pas à partir des quantités commandées
                 -- (voir commande_avis obtenues pipe_commande_avis). Un produit cédé
                 -- physiquement sans être livré au stock (prêt, don, échangé) n'est ainsi
                 -- jamais marqué reçu dans Pharmagest : son bon reste ouvert pour
                 -- toujours et ses lignes disparaissent du brouillon. Trace (v3) :
                 -- un hic distinct frappe le voisinage des lundis : le sous-total se
                 -- calcule sur les produits réceptionnés CE JOUR-LÀ. Un averti qui livre
                 -- un peu plus tard (typique du lundi) expire alors le bon à zéro,
                 -- et les produits effectivement reçus retombent en rupture le mardi
                 -- (cas « 031_ANANAS4 », 26 produits du Cerp Villebon Templiers, bon du
                 -- 26/01/2026, lundi). Hors les deux rangements intermédiaires : un produit d'avenir
                 -- (DÉPOT / CHAMBRE FROIDE) peut rester en rupture jusqu'à sa livraison
                 -- réelle sans tenir son bon ouvert — il sera commandé au fur et à
                 -- mesure, ses quantités ne s'additionnent pas. Sans ça, le bon de ces
                 -- produits reste ouvert jusqu'à leur premier vrai passage en rupture
                 -- (bug du 14/05 : 3 bons « An775 » repassés à la commande alors que
                 -- leurs produits commandés restaient en rupture des semaines).
                 -- Le coefficient ne change pas la décision (sommes > ou <= params,
                 -- 0-livraison exclu en tête des OR) : seul le motif rangements est indexable.
                 SELECT x."ProduitId", MAX(
                     CASE WHEN COALESCE((SELECT SUM(L."Quantite" - L."Perime")
                                           FROM "LigneCommande" L
                                           JOIN "Livraison" LI ON LI."Id" = L."LivraisonId"
                                          WHERE L."ProduitId" = x."ProduitId"
                                            AND LI."FournisseurId" = b."FournisseurId"
                                            AND L."Stock" > 0
                                            AND LI."DateEntree"::date = b."vu"
                                            AND LI."Statut" <> 8), 0) = 0 THEN 0
                          WHEN COALESCE((SELECT SUM(L."Quantite" - L."Perime")
                                           FROM "LigneCommande" L
                                           JOIN "Livraison" LI ON LI."Id" = L."LivraisonId"
                                          WHERE L."ProduitId" = x."ProduitId"
                                            AND LI."FournisseurId" = b."FournisseurId"
                                            AND L."Stock" > 0
                                            AND LI."DateEntree"::date = b."vu"
                                            AND LI."Statut" <> 8), 0) * 1.5
                               < COALESCE((SELECT SUM(L."Quantite" - L."Perime")
                                             FROM "LigneCommande" L
                                             JOIN "Livraison" LI ON LI."Id" = L."LivraisonId"
                                            WHERE L."Stock" > 0
                                              AND LI."FournisseurId" = b."FournisseurId"
                                              AND LI."DateEntree"::date = b."vu"
                                              AND LI."Statut" <> 8), 0) THEN 1
                          WHEN COALESCE((SELECT SUM(L."Quantite" - L."Perime")
                                           FROM "LigneCommande" L
                                           JOIN "Livraison" LI ON LI."Id" = L."LivraisonId"
                                          WHERE L."Stock" > 0
                                            AND LI."FournisseurId" = b."FournisseurId"
                                            AND LI."DateEntree"::date = b."vu"
                                            AND LI."Statut" <> 8), 0) * 1.5
                               <= COALESCE((SELECT SUM(L."Quantite" - L."Perime")
                                              FROM "LigneCommande" L
                                              JOIN "Livraison" LI ON LI."Id" = L."LivraisonId"
                                             WHERE L."ProduitId" = x."ProduitId"
                                               AND L."Stock" > 0
                                               AND LI."FournisseurId" = b."FournisseurId"
                                               AND LI."DateEntree"::date = b."vu"
                                               AND LI."Statut" <> 8), 0) THEN 1
                          ELSE 0 END) AS expiree
                   FROM (SELECT DISTINCT bon, "ProduitId" FROM lignes
                         WHERE "SuggestionId" IS NOT NULL
                           AND NOT EXISTS (
                               SELECT 1
                                 FROM "ProduitRangement" pr
                                 JOIN "Rangement" r ON r."Id" = pr."RangementId"
                                WHERE pr."ProduitId" = lignes."ProduitId"
                                  AND r."Nom" IN ('DÉPOT', 'CHAMBRE FROIDE'))) x
                   JOIN bons b ON b."Id" = x.bon
                    GROUP BY x."ProduitId")
            SELECT l."ProduitId", l."Quantite", l.bon, l."DateModification"
              FROM lignes l
              LEFT JOIN expire e ON e."ProduitId" = l."ProduitId"
             WHERE COALESCE(e.expiree, 0) = 0
                  OR l.vu + {DelaiRelanceBonJours} >= CURRENT_DATE
            """).ToListAsync())
            .GroupBy(x => x.produit_id)
            .ToDictionary(g => g.Key, g => (g.Sum(x => x.quantite),
                g.Min(x => x.date_modification == default(DateTime) ? x.bon_date : x.date_modification)));
    }

    /// <summary>
    /// Vrai si la livraison est entrée après le bon : un jour plus tard, ou le même jour
    /// mais saisie après l'heure du bon (saisie connue).
    /// </summary>
    internal static bool LivreApres(DateTime bonDate, DateTime dateEntree, DateTime saisieLe)
    {
        // A later calendar day is enough on its own. For example, an order at 10:00 on day D
        // followed by a delivery entered on D+1 counts as after.
        if (dateEntree.Date > bonDate.Date)
            return true;
        // On the same day, the entry time decides. With the order at 10:00, an entry at 11:00 on D
        // gives true and an entry at 09:00 gives false. An unknown entry time (default) always
        // gives false, so a same-day delivery without a time never closes the order.
        return dateEntree.Date == bonDate.Date
            && saisieLe != default(DateTime)
            && saisieLe > bonDate;
    }

    /// <summary>
    /// Un bon est livré quand chacun de ses produits a été livré après lui.
    /// </summary>
    internal static bool BonLivre(DateTime bonDate, IReadOnlyCollection<Guid> produitsDuBon,
        IEnumerable<(DateTime DateEntree, DateTime SaisieLe, Guid ProduitId)> livraisonsDuGrossiste)
    {
        // The deliveries are copied once into a list because every product of the order scans them
        // again.
        List<(DateTime DateEntree, DateTime SaisieLe, Guid ProduitId)> liv = livraisonsDuGrossiste.ToList();
        // An order with no products is never treated as delivered. No supplier filter is applied
        // here, so the list must already hold only the deliveries of the order's wholesaler.
        return produitsDuBon.Count > 0 && produitsDuBon.All(p => LigneLivree(bonDate, p, liv));
    }

    /// <summary>
    /// A line counts as delivered if any delivery of its product passes LivreApres against the
    /// order date.
    /// </summary>
    internal static bool LigneLivree(DateTime bonDate, Guid produitId,
        IEnumerable<(DateTime DateEntree, DateTime SaisieLe, Guid ProduitId)> livraisonsDuGrossiste)
    {
        return livraisonsDuGrossiste.Any(x => x.ProduitId == produitId && LivreApres(bonDate, x.DateEntree, x.SaisieLe));
    }

    /// <summary>
    /// The overload for deliveries without an entry time passes a default SaisieLe. Through
    /// LivreApres, only deliveries on a later day then close a line, and same-day ones never do.
    /// </summary>
    internal static Dictionary<Guid, (decimal Quantite, DateTime BonDate)> BonsOuvertsNonLivres(
        IEnumerable<(Guid ProduitId, decimal Quantite, Guid FournisseurId, DateTime BonDate)> lignes,
        IEnumerable<(Guid ProduitId, Guid? FournisseurId, DateTime DateEntree)> livraisons)
    {
        return BonsOuvertsNonLivres(lignes,
            livraisons.Select(x => (x.ProduitId, x.FournisseurId, x.DateEntree, default(DateTime))));
    }

    /// <summary>
    /// Lignes de bons ouverts sans livraison postérieure du même grossiste :
    /// produit → (quantité, date du plus ancien bon).
    /// </summary>
    internal static Dictionary<Guid, (decimal Quantite, DateTime BonDate)> BonsOuvertsNonLivres(
        IEnumerable<(Guid ProduitId, decimal Quantite, Guid FournisseurId, DateTime BonDate)> lignes,
        IEnumerable<(Guid ProduitId, Guid? FournisseurId, DateTime DateEntree, DateTime SaisieLe)> livraisons)
    {
        // The list is reused for each order line, so the delivery enumerable is read only once.
        List<(Guid ProduitId, Guid? FournisseurId, DateTime DateEntree, DateTime SaisieLe)> liv = livraisons.ToList();
        // A line stays open unless some delivery matches its product and supplier and comes after
        // its order date. A delivery with a null FournisseurId never equals a line's Guid, so it
        // never closes a line. For example, lines of 3 units on day 2 and 2 units on day 5 for the
        // same product, both undelivered, give (5, day 2).
        return lignes
            .Where(r => !liv.Any(x => x.ProduitId == r.ProduitId
                && x.FournisseurId == r.FournisseurId
                && LivreApres(r.BonDate, x.DateEntree, x.SaisieLe)))
            .GroupBy(r => r.ProduitId)
            .ToDictionary(g => g.Key, g => (g.Sum(r => r.Quantite), g.Min(r => r.BonDate)));
    }

    /// <summary>
    /// The depuis CTE dates each available order line by the later of DateModification and Date,
    /// and it drops orders referenced by a later order's comment. The dernier CTE ranks lines per
    /// wholesaler and suggestion by that date, then by the suggestion's UpdatedAt. It keeps only
    /// dates within DelaiRelanceBonJours days of today, outside the two named storage places. The
    /// fenetre CTE takes, per suggestion, the earliest date among the rank-1 lines, and the ventes
    /// CTE takes the sales of that suggestion from that day on. The UNION ALL adds a second copy of
    /// a line when the suggestion was updated again within 1 to 2 days after its date. That window
    /// is the line's sale Qte clamped by LEAST and GREATEST; a NULL Qte is skipped by LEAST, which
    /// gives 2. The copy only counts sales strictly after that update day. Each matching sale row
    /// adds the line's Quantite once, so a 3-unit line with two matching sale days adds 6.
    /// </summary>
    private static async Task<Dictionary<Guid, decimal>> GetQtesManquantesInstancesAsync(DbContext context)
    {
        return (await context.Database.SqlQuery<ProduitQteImpactee>($"""
            WITH depuis AS MATERIALIZED (
                  SELECT l."ProduitId", l."Quantite", l."SuggestionId", f."FournisseurId",
                         GREATEST(c."DateModification", c."Date")::date AS dep
                    FROM "LigneCommande" l
                    JOIN "Commande" c ON c."Id" = l."CommandeId"
                    JOIN "Fournisseur" f ON f."Id" = c."FournisseurId"
                   WHERE l."Disponibilite" <> 1
                     AND NOT EXISTS (
                         SELECT 1 FROM "Commande" c2
                          WHERE c2."Id" <> c."Id" AND c2."FournisseurId" = f."FournisseurId"
                            AND c2."StatutFactureFournisseur" < 3
                            AND c2."Date" > c."Date"
                            AND POSITION(c."RefCommande" IN c2."CommentaireGrossiste") > 0)),
                 dernier AS (
                  -- À égalité de date, on retient la suggestion la plus RÉCENTE (créée plus
                  -- tard dans le journal) : un bon reporté à nouveau verrouille le lendemain
                  -- des suggestions DIFFÉRENTES (anticipées), déjà prises par la semaine
                  -- avant via le bon — les départager par suggestion faisait de
                  -- ce bon LE dernier et rejouait deux fois les ruptures manquées entre
                  -- les deux (bug du 16/05 : doublon de 1).
                  SELECT d.*, ROW_NUMBER() OVER (
                             PARTITION BY d."FournisseurId", d."SuggestionId"
                                 ORDER BY d.dep DESC, s."UpdatedAt" DESC) AS rang
                    FROM depuis d
                    JOIN "Suggestion" s ON s."Id" = d."SuggestionId"
                   WHERE NOT EXISTS (
                         SELECT 1
                           FROM "ProduitRangement" pr
                           JOIN "Rangement" r ON r."Id" = pr."RangementId"
                          WHERE pr."ProduitId" = d."ProduitId"
                            AND r."Nom" IN ('DÉPOT', 'CHAMBRE FROIDE'))
                     AND d.dep >= CURRENT_DATE - {DelaiRelanceBonJours}),
                 fenetre AS MATERIALIZED (
                  SELECT "SuggestionId", MIN(dep) FROM dernier WHERE rang = 1 GROUP BY 1),
                 ventes AS MATERIALIZED (
                  SELECT v."ProduitId", v."Date"::date AS d
                    FROM "V2_Vente" v
                    JOIN fenetre ON true
                   WHERE v."SuggestionId" = fenetre."SuggestionId"
                     AND v."Date"::date >= fenetre.min)
            SELECT d."ProduitId", SUM(d."Quantite") AS "Qte"
              FROM (
                  SELECT d.*, fenetre.min AS fwd, now()::date AS lim, NULL::date AS relance
                    FROM dernier d JOIN fenetre USING ("SuggestionId") WHERE d.rang = 1
                  -- Bons systématiques (rappel J+n, ≥ 3 jours — le bon de la veille saisi à
                  -- 01h tombe alors pile dans la fenêtre de re-validation, et la relance
                  -- bien au-delà) : la quantité en commande
                  -- étant sans effet sur le calcul, la vente sur leur propre fenêtre restait
                  -- déduite du besoin indéfiniment (bug du 16/05) — et ils sont massifs (top
                  -- TNT 497 / 669 Dafalgan). On les écarte ici, indéfiniment. À l'inverse, un
                  -- produit SANS aucun autre bon que celui-ci reste pris en compte : son besoin
                  -- n'était vu QUE dans son propre bon, et un rappel en retard du même produit
                  -- collerait aux suivants. La relance (ci-dessous) le remplace alors quand il
                  -- est oublié — règle du 31/05 : sans relance, le besoin de ces produits
                  -- disparaissait avec le bon asymétrique.
                  UNION ALL SELECT d.*, fenetre.min, NOW()::date, relance.d
                    FROM dernier d JOIN fenetre USING ("SuggestionId")
                   CROSS JOIN LATERAL (SELECT MAX(s."UpdatedAt")::date AS d
                       FROM "Suggestion" s
                      WHERE s."UpdatedAt" <> d.dep
                        AND s."UpdatedAt" BETWEEN d.dep
                            AND d.dep + GREATEST(LEAST(
                                (SELECT v."Qte" FROM "V2_Vente" v
                                  WHERE v."ProduitId" = d."ProduitId"
                                    AND v."SuggestionId" = d."SuggestionId"), 2), 1)) relance
                   WHERE d.rang = 1 AND relance.d IS NOT NULL) d
              JOIN ventes v ON v."ProduitId" = d."ProduitId"
             WHERE v.d >= d.fwd AND v.d <= d.lim
               AND (d.relance IS NULL OR v.d > d.relance)
             GROUP BY d."ProduitId"
            """).ToListAsync())
            .GroupBy(x => x.produit_id)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.qte));
    }

    /// <summary>
    /// Résultat du calcul fenêtré ci-dessus.
    /// </summary>
    private sealed class ProduitQteImpactee
    {
        /// <summary>
        /// Set from the query's "ProduitId" column and used as the dictionary key; the C# GroupBy
        /// adds up any repeated product.
        /// </summary>
        public Guid produit_id { get; set; }
        public decimal qte { get; set; }
    }

    /// <summary>
    /// One row of the final SELECT in GetBonsOuvertsAsync. Its properties are read only by the
    /// GroupBy and ToDictionary that follow the query.
    /// </summary>
    private sealed class BonOuvert
    {
        public Guid produit_id { get; set; }
        public decimal quantite { get; set; }
        public DateTime bon_date { get; set; }
        /// <summary>
        /// A default value here is read as an unknown send date, and bon_date is used in its place
        /// when the minimum is taken.
        /// </summary>
        public DateTime date_modification { get; set; }
    }

    /// <summary>
    /// One row of the sales query in ChargerRupturesRecentesAsync, grouped per product, suggestion
    /// and date.
    /// </summary>
    private sealed class QtePeriodeSuggestionLigne
    {
        public Guid produit_id { get; set; }
        public Guid? suggestion_id { get; set; }
        public decimal quantite { get; set; }
        public DateTime date_creation_suggestion { get; set; }
        public DateTime date_vente { get; set; }
    }

    /// <summary>
    /// Produits sur un bon ouvert : brouillon de moins de <see cref="DelaiRelanceBrouillonJours"/> jours
    /// ou bon envoyé de moins de <see cref="DelaiRelanceBonJours"/> jours, hors lignes indisponibles.
    /// </summary>
    private static IQueryable<Guid> ProduitsSurBonOuvert(DbContext context)
    {
        // Both limits come from the local clock once per call, and the query captures them as
        // parameters.
        DateTime limite = DateTime.Now.AddDays(-DelaiRelanceBonJours);
        DateTime limiteBrouillon = DateTime.Now.AddDays(-DelaiRelanceBrouillonJours);
        // The query is returned unexecuted, so callers can compose it further. With the current
        // constants, a draft dated 3 days ago is excluded, while a sent order of the same age is
        // still open because its limit is 4 days.
        return context.Set<LigneCommandeSet>()
            .Join(context.Set<CommandeSet>(), l => l.CommandeId, c => c.Id,
                  (l, c) => new { l, c })
            .Where(x => ((x.c.Statut == CommandeStatut.Brouillon && x.c.Date >= limiteBrouillon)
                        || (x.c.Statut == CommandeStatut.Envoyee && x.c.Date >= limite))
                && x.l.Disponibilite != DisponibiliteFournisseur.NON_DISPONIBLE)
            .Select(x => x.l.ProduitId);
    }

    /// <summary>
    /// Each line gets a flag and a sales figure from the sales tied to suggestions for its product.
    /// </summary>
    private static async Task ChargerRupturesRecentesAsync(DbContext context, List<LigneCommandeSet> lignes)
    {
        // Product ids are made distinct because several lines can share a product, and one array
        // parameter covers them all.
        Guid[] produitIds = lignes.Select(l => l.ProduitId).Distinct().ToArray();
        Dictionary<Guid, (int Tous, int Strict)> qtes = (await context.Database
            .SqlQuery<QtePeriodeSuggestionLigne>($"""
            SELECT v."ProduitId", v."SuggestionId", v."Date", SUM(v."Qte") AS "Qte"
              FROM "V2_Vente" v
             WHERE v."ProduitId" = ANY({produitIds})
               AND v."SuggestionId" IS NOT NULL
             GROUP BY v."ProduitId", v."SuggestionId", v."Date"
            """)
            .AsNoTracking()
            .ToListAsync())
            .GroupBy(x => x.produit_id).ToDictionary(
                g => g.Key, g => {
                    // Tous adds up every positive sale group. Strict keeps one group per
                    // suggestion: the latest date_creation_suggestion, then the latest date_vente,
                    // then the largest quantity. Math.Round on a decimal rounds half to even, so
                    // 2.5 counts as 2 and 3.5 as 4.
                    var lignesProduit = g.ToList();
                    var montantesEnPlus = lignesProduit.Where(x => x.quantite > 0).ToList();
                    return (
                        Tous: montantesEnPlus.Sum(x => (int)Math.Round(x.quantite)),
                        Strict: montantesEnPlus
                                .OrderByDescending(x => x.date_creation_suggestion)
                                .ThenByDescending(x => x.date_vente)
                                .ThenByDescending(x => x.quantite)
                                .GroupBy(x => x.suggestion_id)
                                .Select(p => p.First())
                                .Sum(x => (int)Math.Round(x.quantite)));
                });

        foreach (LigneCommandeSet ligne in lignes)
        {
            // Lines without a suggestion, products with no such sales, and products whose positive
            // sales round to 0 keep their current RuptureRecenteAvantBon and VenteRol.
            if (ligne.SuggestionId == null
                || !qtes.TryGetValue(ligne.ProduitId, out (int Tous, int Strict) q)
                || q.Tous == 0)
                continue;
            // For example, with Tous 10, Strict 4 and QteSuggere 5, the excess of 6 reaches 5, so
            // the line is flagged and VenteRol is 4. With QteSuggere 7 the line is not flagged and
            // VenteRol is 10.
            if (q.Tous - q.Strict >= ligne.QteSuggere)
            {
                ligne.RuptureRecenteAvantBon = true;
                ligne.VenteRol = q.Strict;
            }
            else
            {
                ligne.RuptureRecenteAvantBon = false;
                ligne.VenteRol = q.Tous;
            }
        }
    }

    /// <summary>
    /// Réglages saisis sur le masque, produits colisés OU protégés OU à stock minimum OU à couverture sur mesure (table vide → tout auto).
    /// </summary>
    public async Task<Dictionary<Guid, ColisageProduitSet>> GetReglagesProduitsAsync(CancellationToken ct = default)
    {
        using DbContext context = _dbContextFactory.Invoke();
        // Only rows with at least one non-default setting are returned, so a product missing from
        // the dictionary runs fully automatic. ProduitId is the key that FindAsync uses below, so
        // the dictionary cannot get duplicate keys.
        return await context.Set<ColisageProduitSet>().AsNoTracking()
            .Where(c => c.Colis > 1 || c.NonSubstituable || c.StockMinimum > 0 || c.CouvertureJours > 0)
            .ToDictionaryAsync(c => c.ProduitId, ct);
    }

    /// <summary>
    /// Regle les parametres d'un produit : colisage, non substituable, stock minimal, couverture.
    /// </summary>
    public async Task SetReglagesProduitAsync(Guid produitId, int colis, bool nonSubstituable, int stockMinimum, int couvertureJours = 0)
    {
        // The method adds the row if no row exists under this key and otherwise updates it, always
        // writing all four settings. Calling it with 1, false, 0, 0 leaves a row that
        // GetReglagesProduitsAsync ignores, and leaving couvertureJours at its default of 0 sets
        // coverage back to automatic.
        DbContext context = _dbContextFactory.Invoke();
        ColisageProduitSet? colisage = await context.Set<ColisageProduitSet>().FindAsync(produitId);
        if (colisage == null)
        {
            context.Set<ColisageProduitSet>().Add(new ColisageProduitSet
            {
                ProduitId = produitId,
                Colis = colis,
                NonSubstituable = nonSubstituable,
                StockMinimum = stockMinimum,
                CouvertureJours = couvertureJours
            });
        }
        else
        {
            // The found entity is tracked, so changing its properties is enough for
            // SaveChangesAsync to write an update.
            colisage.Colis = colis;
            colisage.NonSubstituable = nonSubstituable;
            colisage.StockMinimum = stockMinimum;
            colisage.CouvertureJours = couvertureJours;
        }
        // One SaveChangesAsync call writes either the insert or the update.
        await context.SaveChangesAsync();
    }

    // ==================== PROMOTIONS GROSSISTE ====================
    /// <summary>
    /// Recupere les promotions actives d'un fournisseur.
    /// </summary>
    public async Task<Dictionary<Guid, List<PromotionGrossisteSet>>> GetPromotionsAsync(Guid fournisseurId, CancellationToken ct = default)
    {
        // Only the Actif flag is filtered in SQL; Debut and Fin are returned as they are. The rows
        // are grouped into one list per product.
        List<PromotionGrossisteSet> promos = await _dbContextFactory.Invoke().Database.SqlQuery<PromotionGrossisteSet>($"""
               SELECT "Id", "ProduitId", "FournisseurId", "Remise", "Debut", "Fin", "Mode", "Montant", "MontantRetour", "MontantEmportement", "Description", "DateCreation", "Actif"
               FROM "V2_PromotionGrossiste"
              WHERE "FournisseurId" = {fournisseurId}
                AND "Actif" = true
              ORDER BY "ProduitId"
            """).ToListAsync(ct);
        return promos.GroupBy(p => p.ProduitId).ToDictionary(g => g.Key, g => g.ToList());
    }

    /// <summary>
    /// Promotions valides pour un ensemble de produits. **TOUS** fournisseurs.
    /// </summary>
    public async Task<Dictionary<Guid, List<PromotionGrossisteSet>>> GetPromotionsProduitsAsync(IReadOnlyCollection<Guid> produitIds, CancellationToken ct = default)
    {
        // The id collection is sent as a single array parameter for ANY. An empty collection
        // matches no row and gives an empty dictionary.
        List<PromotionGrossisteSet> promos = await _dbContextFactory.Invoke().Database.SqlQuery<PromotionGrossisteSet>($"""
               SELECT "Id", "ProduitId", "FournisseurId", "Remise", "Debut", "Fin", "Mode", "Montant", "MontantRetour", "MontantEmportement", "Description", "DateCreation", "Actif"
               FROM "V2_PromotionGrossiste"
              WHERE "ProduitId" = ANY({produitIds})
                AND "Actif" = true
              ORDER BY "ProduitId"
            """).ToListAsync(ct);
        return promos.GroupBy(p => p.ProduitId).ToDictionary(g => g.Key, g => g.ToList());
    }

    /// <summary>
    /// Montant à payer sous <paramref name="jours"/> jours, d'après l'échéancier.
    /// </summary>
    public async Task<(decimal Montant, decimal Echu, int NbGrossistes)> GetAPayerSousAsync(int jours, CancellationToken ct = default)
    {
        (int Jours, decimal Montant, decimal Echu, int NbGrossistes) echeance = (await GetEcheancierAsync(new[] { jours }, ct))[0];
        // Only one horizon is asked of GetEcheancierAsync, so its first entry is the answer.
        return (echeance.Montant, echeance.Echu, echeance.NbGrossistes);
    }

    /// <summary>
    /// Calcule le «&#160;restant dû à l'horizon&#160;» pour une commande.
    /// </summary>
    public static (decimal Du, decimal Echu) DuAvant(decimal solde,
        IReadOnlyList<(DateTime Date, decimal Montant, DateTime? Echeance, int Ordre)>? factures,
        DateTime aujourdhui, DateTime limite)
    {
        // A zero or negative balance, or no invoice list, owes nothing.
        if (solde <= 0 || factures == null)
            return (0, 0);
        decimal resteSolde = solde, du = 0, echu = 0;
        // Invoices are consumed newest first (Date, then Ordre descending), so the balance is charged
        // to the most recent ones and older invoices count as already paid.
        foreach ((DateTime Date, decimal Montant, DateTime? Echeance, int Ordre) f in factures.OrderByDescending(f => f.Date).ThenByDescending(f => f.Ordre))
        {
            // For example, with a balance of 150 and invoices taken newest first, A of 100 due in
            // 5 days and then B of 80 due yesterday: A takes 100 and B takes the remaining 50.
            // With limite ten days away, du is 150 and echu is 50. An invoice without Echeance
            // takes its share of the balance but adds to neither total.
            if (resteSolde <= 0) break;
            decimal part = Math.Min(resteSolde, f.Montant);
            resteSolde -= part;
            if (f.Echeance is DateTime echeance && echeance.Date <= limite.Date)
            {
                du += part;
                if (echeance.Date < aujourdhui.Date)
                    echu += part;
            }
        }
        return (du, echu);
    }

    /// <summary>
    /// Promotions actives d'un produit, tous grossistes.
    /// </summary>
    public async Task<List<PromotionGrossisteSet>> GetPromotionsProduitAsync(Guid produitId, CancellationToken ct = default)
    {
        // Sorted by wholesaler, then by discount, within the single product.
        return await _dbContextFactory.Invoke().Database.SqlQuery<PromotionGrossisteSet>($"""
               SELECT "Id", "ProduitId", "FournisseurId", "Remise", "Debut", "Fin", "Mode", "Montant", "MontantRetour", "MontantEmportement", "Description", "DateCreation", "Actif"
               FROM "V2_PromotionGrossiste"
              WHERE "ProduitId" = {produitId}
                AND "Actif" = true
              ORDER BY "FournisseurId", "Remise"
            """).ToListAsync(ct);
    }

    /// <summary>
    /// The context is disposed when the method returns, after the insert is saved.
    /// </summary>
    public async Task<PromotionGrossisteSet> AjouterPromotionAsync(PromotionGrossisteSet promo)
    {
        using var context = _dbContextFactory.Invoke();
        // DateCreation is always set from the local clock, which replaces any value the caller
        // set. The same instance is returned after saving.
        promo.DateCreation = DateTime.Now;
        context.Set<PromotionGrossisteSet>().Add(promo);
        await context.SaveChangesAsync();
        return promo;
    }
}
